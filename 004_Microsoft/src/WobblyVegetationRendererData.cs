/*
 * A serializable set of three mesh renderers, one for each LOD level from 0 to 2.
 */
using System;
using UnityEngine;

[Serializable]
public struct WobblyVegetationRendererData
{
    public MeshRenderer lod0;
    public MeshRenderer lod1;
    public MeshRenderer lod2;
}
