/*
 * Serializable dance-floor slot that counts as free while no controller is assigned; that
 * controller is never serialized.
 */
using System;
using UnityEngine;

[Serializable]
public class DiscoDanceFloorPlayer
{
    public Transform cameraTransform;
    public PlayerCharacterSpawnPoint spawnPoint;
    public DiscoDanceFloorGrid grid;
    [NonSerialized] public PlayerController controllerInUse;

    public bool IsFree()
    {
        return !controllerInUse;
    }
}
