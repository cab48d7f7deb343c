// Stand-in for the Unity editor (UnityEditor.Editor, CustomEditor, CanEditMultipleObjects, SerializedObject): inspectors created in code for a target; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public partial class CustomEditor : Attribute
    {
        internal readonly Type m_InspectedType;
        internal readonly bool m_EditorForChildClasses;

        public CustomEditor(Type inspectedType) : this(inspectedType, false)
        {
        }

        public CustomEditor(Type inspectedType, bool editorForChildClasses)
        {
            m_InspectedType = inspectedType;
            m_EditorForChildClasses = editorForChildClasses;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public partial class CanEditMultipleObjects : Attribute
    {
    }

    public partial class SerializedObject
    {
        public SerializedObject(Object obj) : this(new[] { obj })
        {
        }

        public SerializedObject(Object[] objs)
        {
            targetObjects = objs;
        }

        public Object targetObject => targetObjects.Length > 0 ? targetObjects[0] : null;
        public Object[] targetObjects { get; }
    }

    public partial class Editor : ScriptableObject
    {
        private Object[] m_Targets = new Object[0];
        private SerializedObject m_SerializedObject;

        public Object target
        {
            get => m_Targets.Length > 0 ? m_Targets[0] : null;
            set => targets = new[] { value };
        }

        public Object[] targets
        {
            get => m_Targets;
            internal set
            {
                m_Targets = value ?? new Object[0];
                m_SerializedObject = null;
            }
        }

        public SerializedObject serializedObject => m_SerializedObject ?? (m_SerializedObject = new SerializedObject(m_Targets));

        /// <summary>Draws nothing: the stand-in has no GUI.</summary>
        public virtual void OnInspectorGUI()
        {
            DrawDefaultInspector();
        }

        /// <summary>Nothing is drawn, so nothing is ever changed through it.</summary>
        public bool DrawDefaultInspector() => false;

        public static Editor CreateEditor(Object targetObject) => CreateEditor(new[] { targetObject });

        /// <summary>
        /// The editor class whose [CustomEditor] names the target's type, else one marked for child
        /// classes that names a base type (the nearest base wins), else a plain Editor.
        /// </summary>
        public static Editor CreateEditor(Object[] targetObjects)
        {
            Type editorType = FindEditorType(targetObjects[0].GetType()) ?? typeof(Editor);
            var editor = (Editor)CreateInstance(editorType);
            editor.targets = targetObjects;
            return editor;
        }

        private static Type FindEditorType(Type inspected)
        {
            var candidates = new List<(Type editor, CustomEditor attribute)>();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }

                foreach (Type type in types)
                {
                    if (!typeof(Editor).IsAssignableFrom(type) || type.IsAbstract) continue;
                    foreach (CustomEditor attribute in type.GetCustomAttributes<CustomEditor>(false))
                        candidates.Add((type, attribute));
                }
            }

            for (Type t = inspected; t != null; t = t.BaseType)
            {
                foreach (var candidate in candidates)
                {
                    if (candidate.attribute.m_InspectedType != t) continue;
                    if (t == inspected || candidate.attribute.m_EditorForChildClasses) return candidate.editor;
                }
            }
            return null;
        }
    }
}
