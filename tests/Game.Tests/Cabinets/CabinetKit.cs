using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Game.Tests.Cabinets
{
    /// <summary>
    /// What the cabinet tests share: serialized fields set as a scene would set them, private
    /// state read back, and the errors the engine logged.
    /// </summary>
    public static class CabinetKit
    {
        private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static readonly List<string> errors = new List<string>();
        private static bool capturing;

        private static FieldInfo Field(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, Instance | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field;
                }
            }
            throw new MissingFieldException(type.Name, name);
        }

        /// <summary>
        /// Sets a serialized field, as the scene or prefab would have it.
        /// </summary>
        public static void Set(object target, string name, object value)
        {
            Field(target.GetType(), name).SetValue(target, value);
        }

        public static T Get<T>(object target, string name)
        {
            return (T)Field(target.GetType(), name).GetValue(target);
        }

        /// <summary>
        /// An array of one of the parts' own (non-public) serializable structs, each element's
        /// fields set from the given name/value pairs.
        /// </summary>
        public static Array StructArray(Type elementType, params (string name, object value)[][] elements)
        {
            Array array = Array.CreateInstance(elementType, elements.Length);
            for (int i = 0; i < elements.Length; i++)
            {
                object element = Activator.CreateInstance(elementType);
                foreach ((string name, object value) in elements[i])
                {
                    elementType.GetField(name, Instance).SetValue(element, value);
                }
                array.SetValue(element, i);
            }
            return array;
        }

        public static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = localPosition;
            return child;
        }

        /// <summary>
        /// Starts collecting the errors and exceptions the engine logs from here on.
        /// </summary>
        public static List<string> CaptureErrors()
        {
            lock (errors)
            {
                errors.Clear();
            }
            if (!capturing)
            {
                capturing = true;
                Application.logMessageReceived += (condition, stackTrace, type) =>
                {
                    if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                    {
                        lock (errors)
                        {
                            errors.Add(condition);
                        }
                    }
                };
            }
            return errors;
        }
    }
}
