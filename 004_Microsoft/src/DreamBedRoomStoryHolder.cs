/*
 * On the server, watches a set of story slots and reacts when every slot holds its correct piece.
 * It then locks all slots, asks a lock system found by GUID to unlock the next room, and sends an
 * RPC to every peer. Each peer sets the completion animator trigger in response. An animation
 * event hides a placeholder key on all peers, and only the server spawns the real networked key in
 * its place.
 */
using System;
using UnityEngine.AddressableAssets;
using HawkNetworking;
using UnityEngine;
using Ralletro.Extensions;

public class DreamBedRoomStoryHolder : HawkNetworkBehaviour
{
  byte RPC_CLIENT_COMPLETE = 0;

  [SerializeField] DreamBedRoomStoryHolderSlot[] holderSlots;

  [SerializeField] AssetReference keyPrefab;
  [SerializeField] GameObject fakeKeyGameObject;
  [SerializeField] Animator animator;

  [SerializeField] string lockSystemGUID = "163e2015-6cce-4e76-b2ab-e1b707be6ca0";
  [SerializeField] string nextRoomKey = "KingsRoom";

  protected override void RegisterRPCs(HawkNetworkObject networkObject)
  {
    base.RegisterRPCs(networkObject);
    // The returned RPC id replaces the default 0, so the completion RPC can be sent only after
    // this registration has run.
    RPC_CLIENT_COMPLETE = networkObject.RegisterRPC(ClientComplete, RPCValidateMask.Server);
  }

  protected override void NetworkStart(HawkNetworkObject networkObject)
  {
    base.NetworkStart(networkObject);

    // Only the server subscribes, so the completion check and its unlock run once, on the server,
    // each time a slot places or removes a piece.
    if (networkObject.IsServer())
    { 
      if (holderSlots != null)
      {
        foreach (var holderSlot in holderSlots)
        {
          if (holderSlot)
          {
            holderSlot.serverOnChanged += OnHolderSlotChanged;
          }
        }
      }
    }
  }

  /// <summary>
  /// Called from an animation event on every peer. Every peer hides the fake key, but only the
  /// server spawns the key prefab at its position and rotation, so one networked key replaces it.
  /// </summary>
  void AnimationEvent_SpawnKey()
  {
    if (fakeKeyGameObject)
    {
      fakeKeyGameObject.gameObject.SetActive(false);
      if (networkObject != null && networkObject.IsServer())
      {
        NetworkPrefab.SpawnNetworkPrefab(keyPrefab, null, fakeKeyGameObject.transform.position, fakeKeyGameObject.transform.rotation);
      }
    }
  }

  void OnHolderSlotChanged()
  {
    if (networkObject == null || !networkObject.IsServer()) return;

    bool bFullyCompleted = true;

    // A slot that is empty or holds a piece from another prefab ends the check with the puzzle
    // incomplete.
    foreach (var holderSlot in holderSlots)
    {
      if (!(holderSlot.IsCorrect()))
      {
        bFullyCompleted = false;
        break;
      }
    }

    if (bFullyCompleted)
    {
      foreach (var holderSlot in holderSlots)
      {
        // Locking stops a later grab from pulling pieces out, because OnGrabCurrentPiece ignores
        // grabs on locked slots.
        holderSlot.ServerLockInSlot();
      }

        // If the GUID does not parse, or no lock system is found, the room stays locked, but the
        // completion RPC below is still sent.
        if (Guid.TryParse(lockSystemGUID, out var guid))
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

        // Every peer plays the completion animation trigger; on the server its event spawns the
        // key.
        networkObject.SendRPC(RPC_CLIENT_COMPLETE, true, RPCRecievers.All);
    }
  }

  /// <summary>
  /// No payload is read; the RPC only fires the trigger.
  /// </summary>
  void ClientComplete(HawkNetReader reader, HawkRPCInfo info)
  {
    if (animator)
    {
      animator.SetTrigger("tComplete");
    }
  }
}
