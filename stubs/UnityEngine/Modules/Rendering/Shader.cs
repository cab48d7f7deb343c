// Stand-in for the Unity engine (CoreModule: UnityEngine.Shader): real property-name ids; no shader code is compiled.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id))
                {
                    id = s_Ids.Count;
                    s_Ids[name] = id;
                }
                return id;
            }
        }

        // Shaders are found by name; the stand-in makes the named shader on first request.
        public static Shader Find(string name)
        {
            if (!s_Shaders.TryGetValue(name, out Shader shader))
            {
                shader = new Shader { name = name };
                s_Shaders[name] = shader;
            }
            return shader;
        }
    }

    // Property values held by id, for Material and MaterialPropertyBlock.
    [System.Serializable]
    internal sealed partial class PropertySheet
    {
        private readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public void Set(int id, object value) => m_Values[id] = value;

        public T Get<T>(int id, T fallback) => m_Values.TryGetValue(id, out object value) && value is T t ? t : fallback;

        public bool Has(int id) => m_Values.ContainsKey(id);

        public void Clear() => m_Values.Clear();

        public void CopyFrom(PropertySheet other)
        {
            m_Values.Clear();
            foreach (KeyValuePair<int, object> pair in other.m_Values)
            {
                m_Values[pair.Key] = pair.Value;
            }
        }
    }
}
