/*
 * Base and normal textures for touched and not-touched ground.
 */
using System;
using UnityEngine;

[Serializable]
public struct MeshGroundTextureOverride
{
	public Texture touched;

	public Texture notTouched;

	public Texture touchedNormal;

	public Texture notTouchedNormal;
}
