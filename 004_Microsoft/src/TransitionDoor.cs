/*
 * Moves a player through a door in two halves. The local peer starts a cutscene, runs a fade
 * coroutine and at once asks the server to move its player. The server checks who sent the request
 * and drops duplicates. Its coroutine opens the door, freezes the player's input, waits out the
 * camera focus, fade time and door animation, then teleports the player. Once the teleport
 * callback fires, it restores input and respawn, tells the owning client to end its cutscene and
 * fade back in, and closes the door. Door open state goes from the server to the other peers
 * through an RPC.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using Ralletro.Extensions;
using UnityEngine;
using Rewired;

public class TransitionDoor : HawkNetworkBehaviour
{
  byte RPC_SERVER_REQUEST_ENTER = 0;
  byte RPC_CLIENT_REQUEST_ENTER = 0;
  byte RPC_CLIENT_SET_DOOR_OPEN = 0;

  /// <summary>
  /// External gate for the walk-in trigger, for example the callback added by
  /// TransitionDoorMissionCommon.
  /// </summary>
  public HawkFuncBool<PlayerController> isPlayerAllowedThroughTrigger = new();
  public System.Action<PlayerController> onPlayerEnter;

  [SerializeField] Animator animator;
  [SerializeField] TeleportEnter teleportEnter;
  [SerializeField] CameraFocusLookAt cameraFocus;
  [SerializeField, Tooltip("For when you just want to walk into the door")] WobblyPlayerCharacterTrigger autoTrigger;
  [SerializeField] string animatorOpenBoolString = "bOpen";
  [SerializeField] bool bUseScreenFade = true;
  [SerializeField] float screenFadeTimeDelay = 1.0f;
  [SerializeField] float screenFadeTime = 3.0f;
  [SerializeField, FMODUnity.EventRef]
  string preEnter2DSound = "";
  [SerializeField] bool bWaitForCameraDuration = true;

  /// <summary>
  /// Server-side set of players partway through a transition. An entry is added when ServerCutscene
  /// starts and removed when it ends.
  /// </summary>
  HashSet<PlayerController> serverPlayingCutscenes = new();

  protected override void RegisterRPCs(HawkNetworkObject networkObject)
  {
    base.RegisterRPCs(networkObject);
    RPC_SERVER_REQUEST_ENTER = networkObject.RegisterRPC(ServerRequestEnter);
    RPC_CLIENT_REQUEST_ENTER = networkObject.RegisterRPC(ClientRequestEnter, RPCValidateMask.Server);
    RPC_CLIENT_SET_DOOR_OPEN = networkObject.RegisterRPC(ClientSetDoorOpen);
  }

  protected override void NetworkStart(HawkNetworkObject networkObject)
  {
    base.NetworkStart(networkObject);

    if (autoTrigger)
    {
      autoTrigger.onLocalPlayerEnter += OnLocalPlayerEnterTrigger;
    }
  }

  void OnLocalPlayerEnterTrigger(PlayerCharacter playerCharacter)
  {
    if (playerCharacter.GetPlayerController() && isPlayerAllowedThroughTrigger.Invoke(playerCharacter.GetPlayerController()))
    {
      RequestEnter(playerCharacter.GetPlayerController());
    }
  }

  public void RequestEnter(PlayerController playerController)
  {
    // Only the peer that owns the player drives a request; calls for remote players stop here.
    if (!playerController || !playerController.IsLocal())
    {
      return;
    }

    if (UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerController))
    {
      return;
    }

    if (this.networkObject == null)
    {
      return;
    }

    PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
    if (playerControllerInteractor)
    {
      playerControllerInteractor.ForceRequestExit();
    }

    UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, playerController, false);

    // This local coroutine runs alongside the server request below. The request is sent right away
    // and does not wait for the fade.
    StartCoroutine(Local());

    IEnumerator Local()
    {
      if (this.cameraFocus && bWaitForCameraDuration)
      {
        yield return new WaitForSeconds(cameraFocus.GetDuration());
      }

      if (bUseScreenFade && playerController)
      {
        PlayerBasedUI playerUI = playerController.GetPlayerBasedUI();
        if (playerUI)
        {
          UIPlayerBasedEffectsCanvas uiEffectsCanvas = playerUI.GetUIEffectsCanvas();
          if (uiEffectsCanvas)
          {
            UIPlayerBasedEffectsFade fadeCircleEffect = uiEffectsCanvas.GetFadeCircleEffect();
            if (fadeCircleEffect)
            {
              // Fades to black over screenFadeTime so the teleport happens off-screen.
              // ClientRequestEnter fades back out.
              fadeCircleEffect.Fade_In(screenFadeTime, Color.black);

              if (!string.IsNullOrEmpty(preEnter2DSound))
              {
                RuntimeManager.PlayOneShot(preEnter2DSound);
              }
            }
          }
        }
      }
    }


    // Only the player's network ID is sent; ServerRequestEnter looks it up again on the server.
    networkObject.SendRPC(RPC_SERVER_REQUEST_ENTER, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
  }

  /// <summary>
  /// Timing example with the defaults (delay 1 s, fade 3 s): the teleport starts no earlier than 4
  /// s after the coroutine begins, and also waits for any door animation to finish. The camera
  /// focus wait falls inside those 4 s, because the start time is taken before it. With
  /// bUseScreenFade off, the timed wait passes at once.
  /// </summary>
  IEnumerator ServerCutscene(PlayerController playerController)
  {
    // Do Door Before the screen fade.
    if (!bIsDoorAnimating)
    {
      SetDoorOpen(true);
    }
    float time = Time.time;

    if (playerController)
    {
      PlayerControllerInputManager playerControllerInput = playerController.GetPlayerControllerInputManager();
      if (playerControllerInput)
      {
        playerControllerInput.ResetPlayerInput();
        // Input is disabled under this door's key so the enable calls below can release it.
        playerControllerInput.DisablePlayerTransformInput(this);
      }

      // Respawn is blocked while the player is in transit and allowed again after the teleport.
      playerController.SetAllowedToRespawn(this, false);
      if (cameraFocus)
      {
        playerController.SetOwnerCameraFocus(cameraFocus, true);

        yield return new WaitForSeconds(cameraFocus.GetDuration());
      }
    }

    yield return new WaitUntil(() =>
    {
      return !bUseScreenFade || (!(bIsDoorAnimating) && (Time.time - time) >= screenFadeTimeDelay + screenFadeTime);
    });

    bool bPlayerSpawned = false;

    if (playerController)
    {
      PlayerControllerInputManager playerControllerInput = playerController.GetPlayerControllerInputManager();
      if (playerControllerInput)
      {
        // Input is released before Enter, and the Enter callback disables it again. The enable
        // after the spawn wait releases it for good.
        playerControllerInput.EnablePlayerTransformInput(this);
      }

      if (teleportEnter && playerController)
      {
        teleportEnter.Enter(playerController, (x) =>
        {
          if (playerController)
          {
            PlayerControllerInputManager playerControllerInput = playerController.GetPlayerControllerInputManager();
            if (playerControllerInput)
            {
              playerControllerInput.DisablePlayerTransformInput(this);
            }
          }
          bPlayerSpawned = true;
        }, false);
      }
    }

    yield return new WaitUntil(() =>
    {
      // The wait also ends if the player controller is destroyed, so the coroutine cannot hang on
      // a departed player.
      return !playerController || bPlayerSpawned != false;
    });

    if (playerController)
    {
      PlayerControllerInputManager playerControllerInput = playerController.GetPlayerControllerInputManager();
      if (playerControllerInput)
      {
        playerControllerInput.EnablePlayerTransformInput(this); // Re-enable the flag in-case it didn't happen in the callback.
      }

      playerController.SetAllowedToRespawn(this, true);
      // Sent only to the owning connection, where ClientRequestEnter ends the local cutscene and
      // fades the screen back in.
      networkObject.SendRPC(RPC_CLIENT_REQUEST_ENTER, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
      playerController.SetOwnerCameraFocusPlayer();
    }


    // Clearing the entry lets the same player request this door again.
    serverPlayingCutscenes.Remove(playerController);

    SetDoorOpen(false);
  }

  public void AnimationEvent_DoorStartAnimating()
  {
    // These animation events set the flag that stops ServerCutscene from reopening the door and
    // holds back the teleport.
    bIsDoorAnimating = true;
  }

  public void AnimationEvent_DoorFinAnimating()
  {
    bIsDoorAnimating = false;
  }

  void ClientSetDoorOpen(HawkNetReader reader, HawkRPCInfo info)
  {
    if (networkObject.IsServer())
    {
      // The logic is already performed server-side.
      return;
    }

    bool bOpen = reader.ReadBoolean();

    SetDoorOpen_Internal(bOpen);
  }

  void ClientRequestEnter(HawkNetReader reader, HawkRPCInfo info)
  {
    // Reads the network ID that ServerCutscene wrote, and acts only on the peer that owns that
    // player.
    PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
    if (playerController && playerController.IsLocal())
    {
      UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, playerController);

      PlayerBasedUI playerUI = playerController.GetPlayerBasedUI();
      if (playerUI)
      {
        UIPlayerBasedEffectsCanvas uiEffectsCanvas = playerUI.GetUIEffectsCanvas();
        if (uiEffectsCanvas)
        {
          UIPlayerBasedEffectsFade fadeCircleEffect = uiEffectsCanvas.GetFadeCircleEffect();
          if (fadeCircleEffect && bUseScreenFade)
          {
            fadeCircleEffect.Fade_Out(screenFadeTime);
          }
        }
      }
    }
  }

  void ServerRequestEnter(HawkNetReader reader, HawkRPCInfo info)
  {
    PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
    if (playerController)
    {
      // A request is accepted only for a player owned by the sending connection, or from the host.
      if (playerController.networkObject.GetOwner() == info.sender || info.sender.IsHost)
      {
        // A player already in the set is ignored, so repeated triggers or interactions start only
        // one cutscene.
        if (serverPlayingCutscenes.Contains(playerController)) return;
        serverPlayingCutscenes.Add(playerController);
        StartCoroutine(ServerCutscene(playerController));
      }
    }
  }

  public TeleportEnter GetTeleportEnter()
  {
    return teleportEnter;
  }



  // Open/Close Door

  bool bIsDoorAnimating = false;

  public bool IsDoorAnimating()
  {
    return bIsDoorAnimating;
  }

  bool bIsDoorOpen = false;

  public bool IsDoorOpen()
  {
    return bIsDoorOpen;
  }

  public void SetDoorOpen(bool bOpen)
  {
    // Only the server changes door state; other peers follow through ClientSetDoorOpen.
    if (this.networkObject == null || !(this.networkObject.IsServer()))
    {
      return;
    }

    // The RPC goes to the other peers with the buffered receiver option, and the server applies
    // the change directly on the next line.
    this.networkObject.SendRPC(RPC_CLIENT_SET_DOOR_OPEN, true, RPCRecievers.OthersBuffered, bOpen);
    SetDoorOpen_Internal(bOpen);
  }

  /// <summary>
  /// Applies the state to the animator and the local flag. The server and clients share this path.
  /// </summary>
  void SetDoorOpen_Internal(bool bOpen)
  {
    if (animator)
    {
      animator.SetBool(animatorOpenBoolString, bOpen);
    }

    bIsDoorOpen = bOpen;
  }
}
