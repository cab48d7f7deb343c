/*
 * Serializable record pairing an LOD index with the renderers baked for it;
 * EditorDestroyAndClearRenderers destroys each renderer's whole GameObject immediately and then
 * drops the array.
 */
using System;
using UnityEngine;

[Serializable]
public class BakedWobblyTerrain
{
    public int lod;
    public Renderer[] renderers;

    public BakedWobblyTerrain()
    {

    }

    public BakedWobblyTerrain(int lod, Renderer[] renderers)
    {
        this.lod = lod;
        this.renderers = renderers;
    }

    public void EditorDestroyAndClearRenderers()
    {
        if (renderers != null)
        {
            for (int i = 0; i < renderers.Length; i++)
            {
                // Unity's bool test skips renderers that are already destroyed or missing, so
                // stale entries are passed over.
                if (renderers[i])
                {
                    GameObject.DestroyImmediate(renderers[i].gameObject);
                }
            }
        }

        renderers = null;
    }
}
