using UnityEngine;

/// <summary>
/// Marker: particles hitting this object (or its children) emit no surface-normal particles.
/// </summary>
public class IgnoreBaseParticleCollisionEmitSurfaceNormal : MonoBehaviour
{
}
