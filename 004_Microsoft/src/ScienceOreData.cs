/*
 * A serializable record pairing a science ore with a y-angle, particle and screen mesh.
 */
using UnityEngine;

[System.Serializable]
public class ScienceOreData
{
    public ScienceOre scienceOre;
    public float yAngle;
    public BaseParticle particle;
    public Mesh screenMesh;
}
