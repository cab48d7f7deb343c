/*
 * Runs a dialog cutscene that spawns network items, for one player at a time, with the server
 * deciding who plays. An interaction asks the server to enter. The server accepts only when nobody
 * is playing and the action is interactable, then records the player, locks the action for
 * everyone and tells the owning client to play. That client runs the camera, animation and dialog
 * locally, asks the server for global particles, waits, requests item spawns and then asks to
 * exit. The server takes particle and spawn requests only from the current player's owner. It
 * reopens the action 20 seconds after exit, or at once if that player is destroyed.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class MissionCommonComponentActionInteractSpawnItemMissionDialog : ActionInteract, IHawkNetworkSubBehaviour
{
    [SerializeField] private MissionDialogScriptableObject missionDialog;
    [SerializeField] private CameraFocusTransition cameraFocus;
    [SerializeField] private MissionCommonComponentRequirement[] requirements;
    [SerializeField] private MissionCommonComponentAnimation componentAnimation;
    /// <summary>
    /// When true, the server tells every client to play the opening animation, after the camera
    /// focus duration.
    /// </summary>
    [SerializeField] private bool bPlayComponentAnimationForAll;
    [SerializeField] private MissionCommonComponentMissionSpawnItemDialogLineData[] lines;
    [SerializeField] private BaseParticleInstance[] globalPreSpawnParticles;
    [SerializeField] private CameraFocusTransition preSpawnItemCameraFocus;
    /// <summary>
    /// Wait between the pre-spawn camera and the spawns; zero or less skips it.
    /// </summary>
    [SerializeField] private float spawnItemDelaySeconds;
    [SerializeField] private MissionCommonComponentMissionSpawnItem[] spawnItems;
    [SerializeField] private ClothingScriptableObject requiredClothesData;
    [SerializeField] private GameObject[] showWhenAvaliable;
    [SerializeField] private GameObject[] showWhenNotAvaliable;
    [SerializeField]
    [Tooltip("The lower the number the higher the priority")]
    private int priority;

    /// <summary>
    /// Assigned at network start; OnInteract and availability treat null as not ready.
    /// </summary>
    private HawkNetworkObject networkObject;
    /// <summary>
    /// Set only by the server's enter handler; while non-null, further enter requests are refused.
    /// </summary>
    private PlayerController currentlyPlaying;

    // RPCs
    private byte RPC_SERVER_SPAWN_OBJECT;

    private byte RPC_CLIENT_SET_INTERACTABLE;
    private byte RPC_SERVER_REQUEST_ENTER;
    private byte RPC_SERVER_REQUEST_EXIT;
    private byte RPC_CLIENT_SUCCESS_ENTER;
    private byte RPC_CLIENT_PLAY_ANIMATION_COMPONENT;
    private byte RPC_CLIENT_SUCCESS_EXIT;
    private byte RPC_SERVER_PLAY_GLOBAL_PRE_SPAWN_PARTICLES;
    private byte RPC_CLIENT_PLAY_GLOBAL_PRE_SPAWN_PARTICLES;
    /// <summary>
    /// Interactable flag owned by the server and copied to other clients through the
    /// set-interactable RPC; starts true.
    /// </summary>
    private bool bIsAllowedToInteract_ServerHandled = true;

    public void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_SERVER_SPAWN_OBJECT = networkObject.RegisterRPC(ServerSpawnObject);

        RPC_CLIENT_SET_INTERACTABLE = networkObject.RegisterRPC(ClientSetInteractable);
        RPC_SERVER_REQUEST_ENTER = networkObject.RegisterRPC(ServerRequestEnter);
        RPC_SERVER_REQUEST_EXIT = networkObject.RegisterRPC(ServerRequestExit);
        RPC_CLIENT_SUCCESS_ENTER = networkObject.RegisterRPC(ClientSuccessEnter);
        RPC_CLIENT_SUCCESS_EXIT = networkObject.RegisterRPC(ClientSuccessExit);
        RPC_CLIENT_PLAY_ANIMATION_COMPONENT = networkObject.RegisterRPC(ClientPlayAnimationComponent);
        RPC_SERVER_PLAY_GLOBAL_PRE_SPAWN_PARTICLES = networkObject.RegisterRPC(ServerPlayGlobalPreSpawnParticles);
        RPC_CLIENT_PLAY_GLOBAL_PRE_SPAWN_PARTICLES = networkObject.RegisterRPC(ClientPlayGlobalPreSpawnParticles);
    }

    public void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    public void NetworkPost(HawkNetworkObject networkObject)
    {
        // Applies the current flag at network post so the indicator objects match it from the
        // start.
        SetInteractable_Internal(bIsAllowedToInteract_ServerHandled);
    }

    protected override void OnInteract(PlayerController playerController)
    {
        if (networkObject != null)
        {
            // Only the player's network id is sent; the server decides, and nothing plays locally
            // until it answers.
            networkObject.SendRPC(RPC_SERVER_REQUEST_ENTER, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
        }
    }

    /// <summary>
    /// Runs on the entering player's machine. The cutscene is entered before the camera and
    /// animation and left only after the spawns are requested and the line indicators are hidden.
    /// The exit request sent at the end is what frees the server's slot.
    /// </summary>
    private IEnumerator PlayDialog(PlayerController controller, MissionDialogScriptableObject dialog)
    {
        List<PlayerController> controllers = new List<PlayerController> { controller };
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers, false, false);
        
        if (cameraFocus)
        {
            yield return cameraFocus.SetToCamera(controllers, true);
        }

        if (componentAnimation)
        {
            componentAnimation.PlayState();
            
            // The dialog always waits here for the opening animation to finish.
            yield return new WaitUntil(() => { return componentAnimation.IsAnimationPlaying() == false; });
        }

        if (dialog)
        {
            yield return dialog.PlayDialogLocally(controllers, OnMissionDialogPlayedIndex);
        }

        // Particles go through the server so every client plays them; the server drops the request
        // if the sender doesn't own the current player.
        networkObject.SendRPC(RPC_SERVER_PLAY_GLOBAL_PRE_SPAWN_PARTICLES, RPCRecievers.Server);
        
        if (preSpawnItemCameraFocus)
        {
            yield return preSpawnItemCameraFocus.SetToCamera(controllers, true);
        }

        if (spawnItemDelaySeconds > 0f)
        {
            yield return new WaitForSeconds(spawnItemDelaySeconds);
        }

        if (spawnItems != null)
        {
            for (int i = 0; i < spawnItems.Length; i++)
            {
                // Each item asks the server to spawn through ClientSpawnItem.
                spawnItems[i].Spawn(this);
            }
        }

        // Hide the line indicators.
        foreach (MissionCommonComponentMissionSpawnItemDialogLineData lineData in lines)
        {
            lineData.HideObjectVisibility(controllers);
        }
        
        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);
        // Sent last so the server keeps the action locked for the whole cutscene.
        networkObject.SendRPC(RPC_SERVER_REQUEST_EXIT, RPCRecievers.Server, controller.networkObject.GetNetworkID());
    }

    private IEnumerator OnMissionDialogPlayedIndex(int dialogIndex, List<PlayerController> controllers)
    {
        if (lines != null)
        {
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].GetDialogIndex() == dialogIndex)
                {
                    // Passes this component so lines can spawn items through the same server
                    // request.
                    yield return lines[i].PlayLine(controllers, this);
                }
            }
        }
    }

    /// <summary>
    /// Also unavailable while the server flag is false, before the network object exists, or when
    /// the player lacks the required clothing; empty requirement slots are skipped.
    /// </summary>
    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (base.IsAvaliableToEnter(playerController) == false)
        {
            return false;
        }

        if (bIsAllowedToInteract_ServerHandled == false)
        {
            return false;
        }

        if (networkObject == null)
        {
            return false;
        }

        if (!ClothingManager.IsAtleastOneIsWearing(requiredClothesData, playerController))
        {
            return false;
        }

        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                if (requirements[i])
                {
                    if (requirements[i].IsRequirementsMet() == false)
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Writes the asset GUID string, then the position and rotation, in the order ServerSpawnObject
    /// reads them.
    /// </summary>
    public void ClientSpawnItem(AssetReference assetReference, Transform spawnTransform)
    {
        if (networkObject != null)
        {
            networkObject.SendRPC(RPC_SERVER_SPAWN_OBJECT, RPCRecievers.Server,
                assetReference.AssetGUID, spawnTransform.position, spawnTransform.rotation);
        }
    }

    /// <summary>
    /// If the playing player is destroyed mid-cutscene, no exit request arrives, so the slot is
    /// freed and the action reopens at once.
    /// </summary>
    void OnCurrentlyPlayingControllerDestroyed(HawkNetworkBehaviour networkBehaviour)
    {
        currentlyPlaying = null;
        ServerSetInteractable(true);
    }

    void ClientPlayGlobalPreSpawnParticles(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only the host's broadcast plays the particles.
        if (info.sender.IsHost == false)
        {
            return;
        }
        
        if (globalPreSpawnParticles != null)
        {
            foreach (BaseParticleInstance particle in globalPreSpawnParticles)
            {
                particle.PopPlayPush(SoundRoom.None);
            }
        }
    }

    void ServerPlayGlobalPreSpawnParticles(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!currentlyPlaying)
        {
            return;
        }

        // Only the owner of the player in the cutscene may trigger the broadcast.
        if (currentlyPlaying.networkObject.GetOwner() != info.sender)
        {
            return;
        }
        
        networkObject.SendRPC(RPC_CLIENT_PLAY_GLOBAL_PRE_SPAWN_PARTICLES, RPCRecievers.All);
    }

    #region RPC's
    void ClientPlayAnimationComponent(HawkNetReader reader, HawkRPCInfo info)
    {
        // The local player's own machine already plays this animation in PlayDialog, so it skips
        // the broadcast.
        if (currentlyPlaying && currentlyPlaying.IsLocal())
        {
            // Local controller is playing this animation, ignore.
            return;
        }
            
        if (componentAnimation)
        {
            // Play the animation.
            componentAnimation.PlayState();
        }
    }
    
    void ClientSetInteractable(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server sets its own state in ServerSetInteractable, so it skips this message.
        if (networkObject.IsServer())
        {
            return;
        }
        
        SetInteractable_Internal(reader.ReadBoolean());
    }

    void ServerSpawnObject(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!currentlyPlaying)
        {
            return;
        }

        if (currentlyPlaying.networkObject.GetOwner() != info.sender)
        {
            return;
        }

        // A GUID that fails to parse drops the request before the position and rotation are read.
        string guidStr = reader.ReadString();
        if (System.Guid.TryParse(guidStr, out System.Guid guid))
        {
            // The GUID is looked up as a registered network asset, then the prefab is spawned at
            // the position and rotation that were sent.
            AssetReference assetReference = HawkNetworkManager.DefaultInstance.GetNetworkAssetReference(guid);
            Vector3 position = reader.ReadVector3();
            Quaternion rotation = reader.ReadQuaternion();
            NetworkPrefab.SpawnNetworkPrefab(assetReference, null, position, rotation, null, true, false, false, true);
        }
    }

    void ClientSuccessEnter(HawkNetReader reader, HawkRPCInfo info)
    {
        // The RPC goes to the owner, and only that owner's local player starts the dialog.
        PlayerController controller = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (controller)
        {
            if (controller.IsLocal())
            {
                StartCoroutine(PlayDialog(controller, missionDialog));
            }
        }
    }

    void ClientSuccessExit(HawkNetReader reader, HawkRPCInfo info)
    {

    }

    void ServerRequestEnter(HawkNetReader reader, HawkRPCInfo info)
    {
        // Refused when the id resolves to no player, someone is already playing, or the server
        // flag is off.
        PlayerController controller = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (controller)
        {
            if (currentlyPlaying)
            {
                return;
            }

            if (bIsAllowedToInteract_ServerHandled == false)
            {
                // Not interactable according to the server. Skip.
                return;
            }

            currentlyPlaying = controller;
            
            if (currentlyPlaying)
            {
                // The destroy callback frees the slot if the player disappears before exiting, and
                // a normal exit removes it again.
                currentlyPlaying.onDestroy.AddCallback(OnCurrentlyPlayingControllerDestroyed);
                networkObject.SendRPC(RPC_CLIENT_SUCCESS_ENTER, currentlyPlaying.networkObject.GetOwner(), currentlyPlaying.networkObject.GetNetworkID());
                
                if (bPlayComponentAnimationForAll)
                {
                    // The delay equals the camera focus duration, so the broadcast animation
                    // starts after the camera move, as it does locally.
                    StartCoroutine(C_PlayFirstAnimation());

                    IEnumerator C_PlayFirstAnimation()
                    {
                        if (cameraFocus)
                        {
                            yield return new WaitForSeconds(cameraFocus.GetDuration());
                        }
                        
                        networkObject.SendRPC(RPC_CLIENT_PLAY_ANIMATION_COMPONENT, RPCRecievers.All);
                    }
                }
            }
            // Locks the action for everyone; ServerSetInteractable does nothing off the server or
            // when the flag is unchanged.
            ServerSetInteractable(false);
        }
    }

    void ServerRequestExit(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController controller = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        // Only an exit from the current player counts. If the id resolves to no player while
        // nobody is playing, both values are null, so this branch still runs and the timer starts.
        if (controller == currentlyPlaying)
        {
            if (currentlyPlaying)
            {
                currentlyPlaying.onDestroy.RemoveCallback(OnCurrentlyPlayingControllerDestroyed);
                networkObject.SendRPC(RPC_CLIENT_SUCCESS_EXIT, currentlyPlaying.networkObject.GetOwner(), currentlyPlaying.networkObject.GetNetworkID());
            }
            currentlyPlaying = null;

            // Coroutines can't start on an inactive object, so the timed reopening is scheduled
            // only while the object is active.
            if (gameObject.activeInHierarchy)
            {
                StartCoroutine(C_AutomaticReinteractable());
                
                IEnumerator C_AutomaticReinteractable()
                {
                    // The action reopens 20 seconds after the exit rather than at once.
                    yield return new WaitForSeconds(20.0f);
                    
                    ServerSetInteractable(true);
                }
            }
        }
    }
    #endregion
    
    /// <summary>
    /// Returns without a network object, off the server, or when the flag already matches, so
    /// repeated calls send nothing. Otherwise it tells the other clients and then applies the flag
    /// locally.
    /// </summary>
    void ServerSetInteractable(bool bInteractable)
    {
        if (networkObject == null)
        {
            return;
        }

        if (networkObject.IsServer() == false)
        {
            return;
        }
        
        if (bIsAllowedToInteract_ServerHandled == bInteractable)
        {
            return;
        }
        
        networkObject.SendRPC(RPC_CLIENT_SET_INTERACTABLE, true, RPCRecievers.Others, bInteractable);
        SetInteractable_Internal(bInteractable);
    }

    /// <summary>
    /// Stores the flag and switches the two indicator sets in opposite directions: when true,
    /// available objects reappear and unavailable ones vanish, and when false the reverse. The
    /// change is local, and the callers handle the networking.
    /// </summary>
    void SetInteractable_Internal(bool bInteractable)
    {
        bIsAllowedToInteract_ServerHandled = bInteractable;

        if (showWhenAvaliable != null)
        {
            for (int i = 0; i < showWhenAvaliable.Length; i++)
            {
                if (bInteractable)
                {
                    VanishComponent.ReappearLocal(showWhenAvaliable[i]);
                }
                else
                {
                    VanishComponent.VanishLocal(showWhenAvaliable[i]);
                }
            }
        }

        if (showWhenNotAvaliable != null)
        {
            for (int i = 0; i < showWhenNotAvaliable.Length; i++)
            {
                if (bInteractable)
                {
                    VanishComponent.VanishLocal(showWhenNotAvaliable[i]);
                }
                else
                {
                    VanishComponent.ReappearLocal(showWhenNotAvaliable[i]);
                }
            }
        }
    }

    public override int GetOrderID()
    {
        return priority;
    }
}
