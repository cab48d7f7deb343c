// Stand-in for the Unity engine (PhysicsModule/Core: UnityEngine.LayerMask): real, with a layer table of Unity's built-in layers and the project's layers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public partial struct LayerMask
    {
        private static readonly string[] s_LayerNames = CreateLayerTable();

        [SerializeField] private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        /// <summary>
        /// The names are fixed here, where Unity reads them from the project's tag and layer
        /// settings.
        /// </summary>
        private static string[] CreateLayerTable()
        {
            string[] names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            string[] projectLayers =
            {
                "Player", "Ragdoll", "OnlyRagdoll", "DynamicObject", "World", "WorldLarge", "Building", "Terrain",
                "Road", "Tunnel", "Vehicle", "Wheel", "WaterCollide", "MeshDisplacement", "Audio", "Weather",
                "Visible", "Invisible", "Minimap"
            };
            for (int i = 0; i < projectLayers.Length; i++)
            {
                names[8 + i] = projectLayers[i];
            }
            return names;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal)
        {
            LayerMask mask;
            mask.m_Mask = intVal;
            return mask;
        }

        public static string LayerToName(int layer)
        {
            if (layer < 0 || layer >= 32) return "";
            return s_LayerNames[layer] ?? "";
        }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return Array.IndexOf(s_LayerNames, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
