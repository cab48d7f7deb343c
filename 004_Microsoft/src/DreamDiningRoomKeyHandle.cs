/*
 * On the server, waits for the referenced alarm clock key to be used and then asks the lock system
 * found by GUID to unlock the next room. If the key's world object is swapped for a replacement,
 * the handler follows the new key and subscribes to it, so using the replacement still unlocks the
 * room.
 */
using System;
using HawkNetworking;
using UnityEngine;

public class DreamDiningRoomKeyHandle : HawkNetworkBehaviour
{
  [SerializeField] string lockSystemGUID = "163e2015-6cce-4e76-b2ab-e1b707be6ca0";
  [SerializeField] string nextRoomKey = "BedRoom";

  [SerializeField] DreamAlarmClockKey clockKeyInstance;

  protected override void NetworkStart(HawkNetworkObject networkObject)
  {
    base.NetworkStart(networkObject);

    if (networkObject.IsServer())
    {
      if (clockKeyInstance)
      {
        WorldDynamicObject worldDynObj = clockKeyInstance.GetComponent<WorldDynamicObject>();
        if (worldDynObj)
        {
          worldDynObj.onReplacement += OnReplaced;
        }

        clockKeyInstance.serverOnUsed += OnServerUsedKey;
      }
    }
  }

  void OnServerUsedKey(DreamAlarmClockKey clockKey)
  {
    // The `this` test uses Unity's destroyed-object check, so a handler still subscribed after
    // this component is destroyed does nothing.
    if (this && Guid.TryParse(lockSystemGUID, out var guid))
    {
      GUIDComponent lockSystemGUIDComp = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(guid);
      if (lockSystemGUIDComp)
      {
        DreamCastleLockSystem lockSystem = lockSystemGUIDComp.GetComponent<DreamCastleLockSystem>();
        if (lockSystem)
        {
          lockSystem.Unlock(nextRoomKey);
        }
      }
    }
  }

  /// <summary>
  /// The replacement's DreamAlarmClockKey becomes the tracked key. The handler keeps no reference
  /// to the old instance.
  /// </summary>
  void OnReplaced(HawkNetworkObject replacementObject)
  {
    HawkNetworkBehaviour networkBehaviour = replacementObject.GetNetworkBehaviour();
    if (networkBehaviour)
    {
      clockKeyInstance = networkBehaviour.GetComponent<DreamAlarmClockKey>();
      if (clockKeyInstance)
      {
        clockKeyInstance.serverOnUsed += OnServerUsedKey;
      }
    }
  }
}
