/*
 * Maps an ore type to its processing particle.
 */
using System;
using UnityEngine;

[Serializable]
public struct ProcessingOreParticle
{
	public MineOreType mineOreType;

	public BaseParticle processParticle;
}
