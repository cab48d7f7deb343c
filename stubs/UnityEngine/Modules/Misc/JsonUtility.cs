// Stand-in for the Unity engine (JSONSerializeModule: UnityEngine.JsonUtility): real; fields are written and read by Unity's rules (public or [SerializeField], not [NonSerialized]; nested types [Serializable]), with ISerializationCallbackReceiver called around them.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        private static readonly JsonSerializerOptions s_Compact = CreateOptions(false);
        private static readonly JsonSerializerOptions s_Pretty = CreateOptions(true);

        private static JsonSerializerOptions CreateOptions(bool pretty)
        {
            DefaultJsonTypeInfoResolver resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(UseUnityFields);
            return new JsonSerializerOptions
            {
                TypeInfoResolver = resolver,
                WriteIndented = pretty,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
            };
        }

        private static BindingFlags FieldFlags => BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // The fields Unity serialises, base class fields first.
        private static List<FieldInfo> SerializedFields(Type type)
        {
            List<Type> chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            List<FieldInfo> fields = new List<FieldInfo>();
            HashSet<string> names = new HashSet<string>();
            foreach (Type t in chain)
            {
                foreach (FieldInfo f in t.GetFields(FieldFlags))
                {
                    if (f.IsLiteral || f.IsInitOnly || f.IsNotSerialized) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                    if (!IsSerializable(f.FieldType) || !names.Add(f.Name)) continue;
                    fields.Add(f);
                }
            }
            return fields;
        }

        private static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializable(t.GetElementType());
            if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && IsSerializable(t.GetGenericArguments()[0]);
            if (typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t)) return false;
            // Treats every UnityEngine struct as serializable, where Unity serialises only its
            // listed built-in structs such as Vector3, Color or LayerMask.
            if (t.Namespace == "UnityEngine" && t.IsValueType) return true;
            return t.IsSerializable && !t.IsAbstract && !t.IsInterface && (t.Namespace == null || !t.Namespace.StartsWith("System"));
        }

        private static void UseUnityFields(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            Type type = info.Type;
            info.Properties.Clear();
            if (!type.IsValueType && !type.IsAbstract)
            {
                ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                info.CreateObject = ctor != null ? () => ctor.Invoke(null) : () => RuntimeHelpers.GetUninitializedObject(type);
            }
            if (typeof(ISerializationCallbackReceiver).IsAssignableFrom(type))
            {
                info.OnSerializing = o => ((ISerializationCallbackReceiver)o).OnBeforeSerialize();
                info.OnDeserialized = o => ((ISerializationCallbackReceiver)o).OnAfterDeserialize();
            }
            foreach (FieldInfo field in SerializedFields(type))
            {
                FieldInfo f = field;
                JsonPropertyInfo property = info.CreateJsonPropertyInfo(f.FieldType, f.Name);
                property.Get = o => f.GetValue(o);
                property.Set = (o, v) => f.SetValue(o, v);
                info.Properties.Add(property);
            }
        }

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            return JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? s_Pretty : s_Compact);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            // Malformed JSON throws System.Text.Json's JsonException here, where Unity throws an
            // ArgumentException reporting a JSON parse error.
            return JsonSerializer.Deserialize(json, type, s_Compact);
        }

        // Fields named in the JSON are overwritten; the others keep their values.
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            // A parse failure here also surfaces as JsonException, unlike Unity's
            // ArgumentException.
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                Dictionary<string, FieldInfo> fields = new Dictionary<string, FieldInfo>();
                foreach (FieldInfo f in SerializedFields(objectToOverwrite.GetType())) fields[f.Name] = f;
                foreach (JsonProperty property in document.RootElement.EnumerateObject())
                {
                    if (fields.TryGetValue(property.Name, out FieldInfo field))
                    {
                        field.SetValue(objectToOverwrite, property.Value.Deserialize(field.FieldType, s_Compact));
                    }
                }
            }
            (objectToOverwrite as ISerializationCallbackReceiver)?.OnAfterDeserialize();
        }
    }
}
