/*
 * Runs one slot of the story puzzle on the server. A trigger collider catches a story piece after
 * a half-second cooldown, snaps it to the snap transform and binds it with a fixed joint. Grabbing
 * that piece removes it again unless the slot has been locked. Each placement and removal plays a
 * sound on every peer through an RPC and raises serverOnChanged for the owning holder. IsCorrect
 * compares the placed piece's asset id with the expected prefab.
 */
using HawkNetworking;
using Ralletro.Extensions;
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

using FMODUnity;
using UnityEngine.Events;

public class DreamBedRoomStoryHolderSlot : HawkNetworkSubBehaviour
{
  byte RPC_CLIENT_ON_SLOT_PLACED = 0;
  byte RPC_CLIENT_ON_SLOT_UNPLACED = 0;

  /// <summary>
  /// Raised only from the server-side place and unplace paths, after the client RPC has been sent.
  /// </summary>
  public System.Action serverOnChanged;

  [SerializeField] ColliderTriggerEvent triggerEvent;
  [SerializeField] AssetReference correctPrefab;
  [SerializeField] Transform snapTransform;
  [SerializeField, EventRef] string placedSound;
  [SerializeField, EventRef] string unplacedSound;
  [SerializeField] SoundRoomData soundRoom;

  DreamBedRoomStoryPiece currentPlacedPiece;
  /// <summary>
  /// Holds the Time.time of the last accepted placement. Despite the name, it is a timestamp and
  /// not an elapsed time.
  /// </summary>
  float timeSinceLastPlaced = 0.0f;
  FixedJoint connectedJoint;
  bool bLockedIn = false;

  public override void RegisterRPCs(HawkNetworkObject networkObject)
  {
    base.RegisterRPCs(networkObject);
    RPC_CLIENT_ON_SLOT_PLACED = networkObject.RegisterRPC(ClientOnSlotPlaced, RPCValidateMask.Server);
    RPC_CLIENT_ON_SLOT_UNPLACED = networkObject.RegisterRPC(ClientOnSlotUnplaced, RPCValidateMask.Server);
  }

  public override void NetworkStart(HawkNetworkObject networkObject)
  {
    base.NetworkStart(networkObject);

    if (networkObject.IsServer())
    {
      triggerEvent.onTriggerEnter.AddListener(OnColliderTriggerEnter);
    }
  }

  void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
  {
    if (currentPlacedPiece) return;
    // Cooldown example: after a placement at 10.0 s, a trigger at 10.3 s is ignored and one at
    // 10.6 s is accepted. The timestamp is set only on placement, so a piece grabbed out at 10.2 s
    // cannot be re-placed until 10.5 s.
    if (Time.time - timeSinceLastPlaced < 0.5f) return;

    // Searching the parents lets a collider on any child of a piece count as that piece.
    DreamBedRoomStoryPiece storyPiece = collider.GetComponentInParent<DreamBedRoomStoryPiece>();
    if (storyPiece)
    {
      timeSinceLastPlaced = Time.time;
      OnServerPlaced(storyPiece);
    }
  }

  void OnServerPlaced(DreamBedRoomStoryPiece storyPiece)
  {
    if (networkObject == null || !networkObject.IsServer()) return;

    if (currentPlacedPiece) return;

    currentPlacedPiece = storyPiece;

    // The component is added if it is missing, so a grab on any piece can be detected.
    // OnServerUnplaced removes this subscription.
    GrabStat grabStat = storyPiece.gameObject.GetOrAddComponent<GrabStat>();
    if (grabStat)
    {
      grabStat.onGrab += OnGrabCurrentPiece;
    }

    // Ungrab.
    DynamicObject dynamicObj = storyPiece.gameObject.GetComponent<DynamicObject>();
    if (dynamicObj)
    {
      // Releasing every hand first keeps players from dragging the piece out of the snap pose
      // while the joint is attached.
      dynamicObj.ForceUngrabAll();
    }

    Rigidbody rBody = storyPiece.GetComponent<Rigidbody>();
    if (rBody)
    {
      if (snapTransform)
      {
        // Both the Transform and the Rigidbody are set so the piece moves at once, instead of
        // waiting for the next physics step.
        rBody.transform.position = rBody.position = snapTransform.position;
        rBody.transform.rotation = rBody.rotation = snapTransform.rotation;
      }

      // Any earlier joint is destroyed so the slot binds at most one body.
      if (connectedJoint)
      {
        Destroy(connectedJoint);
        connectedJoint = null;
      }

      connectedJoint = gameObject.AddComponent<FixedJoint>();
      connectedJoint.connectedBody = rBody;
      // Turning collision off keeps the slot and the jointed piece from pushing against each
      // other.
      connectedJoint.enableCollision = false;
    }

    // Clients play the sound before the holder checks completion, so a finishing placement still
    // gets its placed sound.
    networkObject.SendRPC(RPC_CLIENT_ON_SLOT_PLACED, RPCRecievers.All);
    serverOnChanged?.Invoke();
  }

  void OnServerUnplaced(DreamBedRoomStoryPiece storyPiece)
  {
    if (networkObject == null || !networkObject.IsServer()) return;

    if (storyPiece)
    {
      GrabStat grabStat = storyPiece.gameObject.GetComponent<GrabStat>();
      if (grabStat)
      {
        grabStat.onGrab -= OnGrabCurrentPiece;
      }

      Rigidbody rBody = storyPiece.GetComponent<Rigidbody>();
      if (rBody)
      {
        // Sets the piece to non-kinematic so it falls and responds to physics once the joint is
        // gone.
        rBody.isKinematic = false;
      }

      // The joint is destroyed only inside this branch, so a missing piece leaves any joint in
      // place.
      if (connectedJoint)
      {
        Destroy(connectedJoint);
        connectedJoint = null;
      }
    }

    networkObject.SendRPC(RPC_CLIENT_ON_SLOT_UNPLACED, RPCRecievers.All);
    serverOnChanged?.Invoke();
  }

  void OnGrabCurrentPiece(PlayerCharacter character, RagdollHandJoint handJoint)
  {
    // A locked slot keeps its piece, so a grab no longer triggers the unplace sound or a
    // completion recheck.
    if (currentPlacedPiece && !bLockedIn)
    {
      OnServerUnplaced(currentPlacedPiece);
      currentPlacedPiece = null;
    }
  }

  public void ServerLockInSlot()
  {
    bLockedIn = true;
  }

  void ClientOnSlotPlaced(HawkNetReader reader, HawkRPCInfo info)
  {
    if (!string.IsNullOrEmpty(placedSound))
    {
      WobblySoundRoomManager.PlayOneShot(soundRoom, placedSound, transform.position);
    }
  }

  void ClientOnSlotUnplaced(HawkNetReader reader, HawkRPCInfo info)
  {
    if (!string.IsNullOrEmpty(unplacedSound))
    {
      WobblySoundRoomManager.PlayOneShot(soundRoom, unplacedSound, transform.position);
    }
  }

  public bool IsCorrect()
  {
    if (currentPlacedPiece)
    {
      HawkNetworkBehaviour behaviour = currentPlacedPiece.GetComponent<HawkNetworkBehaviour>();
      // Compares the Addressables GUID recorded on the placed object's network behaviour with the
      // GUID of the slot's expected prefab reference.
      if (behaviour && behaviour.GetAssetIdRaw() == correctPrefab.AssetGUID)
      {
        return true;
      }
    }

    return false;
  }
}
