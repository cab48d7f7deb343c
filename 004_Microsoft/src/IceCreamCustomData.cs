/*
 * Serializable pairing of a particle effect with its IceCreamData.
 */
using System;

[Serializable]
public struct IceCreamCustomData
{
	public BaseParticle particle;

	public IceCreamData iceCreamData;
}
