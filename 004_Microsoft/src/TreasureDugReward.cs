/*
 * Serializable entry naming one DynamicObject prefab handed out as a dug-treasure reward.
 */
using System;

[Serializable]
public class TreasureDugReward
{
	public DynamicObject dynamicObjectPrefab;
}
