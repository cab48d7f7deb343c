/*
 * Runs a server-driven sequence that swaps players and networked objects between this machine and
 * a paired large machine, which is found by GUID in a scene loaded for the occasion. A trigger
 * keeps the list of characters standing inside. ShrinkPlayers starts a single coroutine that
 * closes the doors, loads the scene and waits for the large machine. It then moves occupants both
 * ways, mapping positions through the large machine's scale, and reopens the doors. Sparks, the
 * inside particle and the animator bool are set on the server and replayed on every client through
 * three RPCs registered in RegisterRPCs. Camera focus and gameplay input of moved players are
 * taken for the swap and handed back in two stages.
 */
using FMODUnity;
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

public class LabShrinkMachine : HawkNetworkBehaviour
{
    /// <summary>
    /// RPC ids filled in by RegisterRPCs; the Server* senders and SetShrinkAnimationPlaying pass
    /// them to SendRPC, so they only mean something once registration has run.
    /// </summary>
    private byte RPC_CLIENT_PLAY_SPARKS_PARTICLE;
    private byte RPC_CLIENT_SET_INSIDE_PARTICLE_PLAYING;
    private byte RPC_CLIENT_SET_ANIMATION_PLAYING;

    /// <summary>
    /// Passed to WorldManager.LoadSpecialScene, and also matched against
    /// UnloadSceneWhenNoPlayerAreInIt containers so the ones holding this scene can be told to
    /// Wait.
    /// </summary>
    [SerializeField] private string sceneToLoad;
    /// <summary>
    /// Text form of the paired large machine's GUID; it is parsed leniently in Start and parsed
    /// again inside the coroutine.
    /// </summary>
    [SerializeField] private string largeShrinkMachineGUIDStr;

    [SerializeField] private WobblyPlayerCharacterTrigger characterTrigger;

    [SerializeField] private AutomaticDoubleDoor doors;

    [SerializeField] private CameraFocus shrinkCamera;

    [SerializeField] private BaseParticle sparksParticle;
    [SerializeField] private BaseParticle insideParticle;

    [SerializeField] private NetworkBehaviourTrigger networkBehaviourTrigger;

    /// <summary>
    /// Kept up to date by the trigger enter and exit callbacks; entries whose character has been
    /// destroyed are pruned during the swap loop.
    /// </summary>
    private List<PlayerCharacter> charactersInShrinkMachine = new List<PlayerCharacter>();

    /// <summary>
    /// Non-null while a sequence is running, which makes ShrinkPlayers return early; the coroutine
    /// sets it back to null as its very last step.
    /// </summary>
    private Coroutine shrinkPlayersCoroutine;

    protected override void Awake()
    {
        base.Awake();

        // Without a trigger the occupant list stays empty, so no player is sent from this side,
        // although players in the large machine are still brought here.
        if (characterTrigger)
        {
            characterTrigger.onServerPlayerEnter += OnServerPlayerEnter;
            characterTrigger.onServerPlayerExit += OnServerPlayerExit;
        }
    }

    protected override void Start()
    {
        base.Start();

        // Assign self to large shrink machine if everything is valid
        if (Guid.TryParse(largeShrinkMachineGUIDStr, out Guid guidStr))
        {
            // TryParse means an empty or malformed string skips the pairing here, and a large
            // machine that is not loaded yet is assigned later by the coroutine instead.
            GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(guidStr);
            if (guidComponent)
            {
                LabLargeShrinkMachine shrinkMachine = guidComponent.GetComponent<LabLargeShrinkMachine>();
                if (shrinkMachine)
                {
                    shrinkMachine.Assign(this);
                }
            }
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // Each RegisterRPC call returns the byte id of its handler, which the matching server-side
        // sender must use.
        RPC_CLIENT_PLAY_SPARKS_PARTICLE = networkObject.RegisterRPC(ClientPlaySparksParticle);
        RPC_CLIENT_SET_INSIDE_PARTICLE_PLAYING = networkObject.RegisterRPC(ClientSetInsideParticlePlaying);
        RPC_CLIENT_SET_ANIMATION_PLAYING = networkObject.RegisterRPC(ClientSetAnimationPlaying);
    }

    public void ServerPlaySparksParticle()
    {
        // Server entry guard: on a client, or before a network object exists, the call does
        // nothing.
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        // Sent to RPCRecievers.All, so the server's own instance also plays the sparks through
        // ClientPlaySparksParticle.
        networkObject.SendRPC(RPC_CLIENT_PLAY_SPARKS_PARTICLE, RPCRecievers.All);
    }

    public void ServerSetInsideParticlePlaying(bool bPlay)
    {
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        // The bool payload is read back by ClientSetInsideParticlePlaying to choose between Play
        // and Stop.
        networkObject.SendRPC(RPC_CLIENT_SET_INSIDE_PARTICLE_PLAYING, RPCRecievers.All, bPlay);
    }

    public void ShrinkPlayers()
    {
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        // Only one sequence runs at a time; calls made while one is running are ignored, not
        // queued.
        if (shrinkPlayersCoroutine != null)
        {
            return;
        }

        shrinkPlayersCoroutine = StartCoroutine(ShinkPlayers_Enumerator());
    }

    public void TeleportPlayerHere(PlayerCharacter playerCharacter, Vector3 offsetPosition)
    {
        if (playerCharacter)
        {
            // The offset is added as given; the coroutine divides it by the large machine's scale
            // before calling this.
            playerCharacter.SetPlayerPosition(transform.position + offsetPosition);
        }
    }

    public void TeleportPlayerHere(HawkNetworkBehaviour networkBehaviour, Vector3 offsetPosition)
    {
        if (networkBehaviour)
        {
            // Moves the transform directly, for networked objects that are not player characters.
            networkBehaviour.transform.position = transform.position + offsetPosition;
        }
    }

    private IEnumerator ShinkPlayers_Enumerator()
    {
        if (doors)
        {
            doors.CloseDoors();
        }

        SetShrinkAnimationPlaying(true);

        // Waits until this machine's doors report they have finished closing; if there are no
        // doors, the wait ends at once.
        yield return new WaitUntil(() =>
        {
            return doors == null || doors.HasFinished();
        });

        UnitySingleton<WorldManager>.Instance.LoadSpecialScene(sceneToLoad);

        // Trick how the system decides when to unload scenes (very bad...)
        UnloadSceneWhenNoPlayerAreInIt[] containers = FindObjectsOfType<UnloadSceneWhenNoPlayerAreInIt>();
        // Only containers whose scene list includes sceneToLoad are told to Wait; the others are
        // left untouched.
        for (int i = 0; i < containers.Length; ++i)
        {
            if (containers[i].ContainsSceneName(sceneToLoad))
            {
                containers[i].Wait();
            }
        }

        // Wait until target shrink machine is found
        LabLargeShrinkMachine shrinkMachineLarge = null;
        // Parsed again because Start keeps no copy of the Guid.
        Guid shrinkMachineLargeGUID = Guid.Parse(largeShrinkMachineGUIDStr);
        // Polled every frame until the loaded scene registers a GUIDComponent that carries
        // LabLargeShrinkMachine; the loop has no time limit.
        yield return new WaitUntil(() =>
        {
            GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(shrinkMachineLargeGUID);
            if (guidComponent)
            {
                shrinkMachineLarge = guidComponent.GetComponent<LabLargeShrinkMachine>();

                if (shrinkMachineLarge)
                {
                    return true;
                }
            }
            return false;
        });

        // Give the target shrink machine some time to properly spawn before teleporting anyone
        yield return new WaitForSeconds(1.0f);

        // The machine existed when the wait ended, but it can be destroyed during the one-second
        // pause, so it is checked again here.
        if (shrinkMachineLarge)
        {
            shrinkMachineLarge.SetShrinkAnimationPlaying(true);
            shrinkMachineLarge.Assign(this);
            // Closes the large machine's doors, and the wait below ends once they report closed
            // and finished, or once the machine is gone.
            shrinkMachineLarge.SetDoorsOpen(false);
            yield return new WaitUntil(() =>
            {
                return shrinkMachineLarge == null || !shrinkMachineLarge.IsDoorsOpen() && shrinkMachineLarge.HasDoorsFinished();
            });


            if (shrinkMachineLarge)
            {
                // Player vehicles inside the large machine are emptied of riders and then
                // destroyed over the network with zero delay; other behaviours in that list are
                // left alone here.
                List<HawkNetworkBehaviour> vehicleTriggerBehaviours = shrinkMachineLarge.GetVehicleTriggerBehaviours();
                for (int i = 0; i < vehicleTriggerBehaviours.Count; ++i)
                {
                    // The pattern match together with the Unity bool check skips entries that are
                    // not vehicles and vehicles already destroyed.
                    if (vehicleTriggerBehaviours[i] is PlayerVehicle playerVehicle && playerVehicle)
                    {
                        playerVehicle.EvacuateAll();

                        if (playerVehicle.networkObject != null)
                        {
                            playerVehicle.networkObject.Destroy(0f);
                        }
                    }
                }

                shrinkMachineLarge.ServerPlaySparksParticle();
                shrinkMachineLarge.ServerSetInsideParticlePlaying(true);
            }

            // Sparks and inside particles start on both machines before anyone is moved.
            ServerPlaySparksParticle();
            ServerSetInsideParticlePlaying(true);

            // The two lists are kept apart because input comes back in two stages: players who
            // left this machine get it back 0.3 s after the shrink starts, and players brought
            // here only once the large machine reports HasFinishedShrinking.
            List<PlayerController> controllersInLargeAffected = new List<PlayerController>();
            List<PlayerController> controllersInSmallAffected = new List<PlayerController>();
            // Teleport players entering shrink machine to large shrink machine
            if (shrinkMachineLarge)
            {
                // Walks the list backwards so that RemoveAt on a destroyed character does not skip
                // the next entry.
                for (int i = charactersInShrinkMachine.Count - 1; i >= 0; --i)
                {
                    PlayerCharacter playerCharacter = charactersInShrinkMachine[i];
                    if (playerCharacter)
                    {
                        PlayerController controller = playerCharacter.GetPlayerController();
                        if (controller)
                        {
                            // Make camera focus large shrink machine and disable player movement
                            if (shrinkCamera)
                            {
                                controller.SetOwnerCameraFocus(shrinkCamera, true);
                            }
                            controllersInSmallAffected.Add(controller);

                            PlayerControllerInputManager controllerInputManager = controller.GetPlayerControllerInputManager();
                            if (controllerInputManager)
                            {
                                // The same this is later passed to EnableGameplayInput when input
                                // is restored.
                                controllerInputManager.DisableGameplayInput(this, true); 
                            }
                        }

                        // Teleport
                        Vector3 offsetPosition = playerCharacter.GetPlayerPosition() - transform.position;
                        // The offset from this machine's centre is sent unscaled; the large
                        // machine's own TeleportPlayerHere decides how it is placed there.
                        shrinkMachineLarge.TeleportPlayerHere(playerCharacter, offsetPosition);
                    }
                    else
                    {
                        charactersInShrinkMachine.RemoveAt(i);
                    }
                }
            }

            // Teleport players already inside large shrink machine
            if (shrinkMachineLarge)
            {
                List<PlayerCharacter> charactersInLargeMachine = shrinkMachineLarge.GetCharactersInMachine();
                if (charactersInLargeMachine != null)
                {
                    for (int i = charactersInLargeMachine.Count - 1; i >= 0; --i)
                    {
                        PlayerCharacter character = charactersInLargeMachine[i];
                        if (character)
                        {
                            PlayerController controller = character.GetPlayerController();
                            if (controller)
                            {
                                // Make camera focus large shrink machine and disable player movement
                                if (shrinkCamera)
                                {
                                    controller.SetOwnerCameraFocus(shrinkCamera, true);
                                }
                                controllersInLargeAffected.Add(controller);

                                PlayerControllerInputManager controllerInputManager = controller.GetPlayerControllerInputManager();
                                if (controllerInputManager)
                                {
                                    controllerInputManager.DisableGameplayInput(this, true); 
                                }
                            }

                            // Teleport
                            Vector3 offsetPosition = character.GetPlayerPosition() - shrinkMachineLarge.transform.position;
                            // Reverse mapping: the offset from the large machine is divided by its
                            // scale on each axis. For example, a player 6 units to the right of a
                            // large machine with localScale (3,3,3) ends up 6 × 1/3 = 2 units to
                            // the right of this machine.
                            Vector3 scale = shrinkMachineLarge.transform.localScale;
                            scale.x = 1.0f / scale.x;
                            scale.y = 1.0f / scale.y;
                            scale.z = 1.0f / scale.z;
                            offsetPosition.Scale(scale);
                            TeleportPlayerHere(character, offsetPosition);
                        }
                        else
                        {
                            charactersInLargeMachine.RemoveAt(i);
                        }
                    }
                }

                // Teleport extra behaviours in trigger
                List<HawkNetworkBehaviour> networkBehaviours = networkBehaviourTrigger.GetNetworkBehaviours();
                // Extra networked objects in this machine's behaviour trigger keep their unscaled
                // offset, just as players sent the other way do, and destroyed entries are removed
                // backwards.
                if (networkBehaviours != null)
                {
                    for (int i = networkBehaviours.Count - 1; i >= 0; --i)
                    {
                        HawkNetworkBehaviour networkBehaviour = networkBehaviours[i];
                        if (networkBehaviour)
                        {
                            Vector3 offsetPosition = networkBehaviour.transform.position - transform.position;
                            shrinkMachineLarge.TeleportPlayerHere(networkBehaviour, offsetPosition);
                        }
                        else
                        {
                            networkBehaviours.RemoveAt(i);
                        }
                    }
                }

                // Objects inside the large machine are mapped back with the same per-axis inverse
                // scale that players get.
                List<HawkNetworkBehaviour> networkBehavioursInMachine = shrinkMachineLarge.GetNetworkBehavioursInMachine();
                if (networkBehavioursInMachine != null)
                {
                    for (int i = networkBehavioursInMachine.Count - 1; i >= 0; --i)
                    {
                        HawkNetworkBehaviour networkBehaviour = networkBehavioursInMachine[i];
                        if (networkBehaviour)
                        {
                            Vector3 offsetPosition = networkBehaviour.transform.position - shrinkMachineLarge.transform.position;
                            Vector3 scale = shrinkMachineLarge.transform.localScale;
                            scale.x = 1.0f / scale.x;
                            scale.y = 1.0f / scale.y;
                            scale.z = 1.0f / scale.z;
                            offsetPosition.Scale(scale);
                            TeleportPlayerHere(networkBehaviour, offsetPosition);
                        }
                        else
                        {
                            networkBehavioursInMachine.RemoveAt(i);
                        }
                    }
                }
            }

            // Two seconds pass between the swap and the start of the large machine's shrink.
            yield return new WaitForSeconds(2.0f);

            // Perform shrink for large shrink machine
            if (shrinkMachineLarge)
            {
                shrinkMachineLarge.SetShrinkerShrink();
            }

            // After 0.3 s the players who left this machine get their camera focus and input back,
            // while those brought here wait for the shrink to finish.
            yield return new WaitForSeconds(0.3f);

            // Restore camera focus and enable input for players
            foreach (PlayerController controller in controllersInSmallAffected)
            {
                if (controller)
                {
                    controller.SetOwnerCameraFocusPlayer();

                    PlayerControllerInputManager controllerInputManager = controller.GetPlayerControllerInputManager();
                    if (controllerInputManager)
                    {
                        controllerInputManager.EnableGameplayInput(this);
                    }
                }
            }

            // Ends when the large machine reports it has finished shrinking, or when it has been
            // destroyed.
            yield return new WaitUntil(() =>
            {
                return shrinkMachineLarge == null || shrinkMachineLarge.HasFinishedShrinking();
            });

            // Restore camera focus and enable input for players
            foreach (PlayerController controller in controllersInLargeAffected)
            {
                if (controller)
                {
                    controller.SetOwnerCameraFocusPlayer();

                    PlayerControllerInputManager controllerInputManager = controller.GetPlayerControllerInputManager();
                    if (controllerInputManager)
                    {
                        controllerInputManager.EnableGameplayInput(this);
                    }
                }
            }
        }

        // Also reached when the large machine vanished before the swap; in that case its door step
        // and wait are skipped.
        if (shrinkMachineLarge)
        {
            // The large machine's doors open and are waited on before this machine's doors begin
            // to open.
            shrinkMachineLarge.SetDoorsOpen(true);
            yield return new WaitUntil(() =>
            {
                return shrinkMachineLarge == null || shrinkMachineLarge.IsDoorsOpen() && shrinkMachineLarge.HasDoorsFinished();
            });
        }

        if (doors)
        {
            doors.OpenDoors();
        }

        SetShrinkAnimationPlaying(false);

        if (shrinkMachineLarge)
        {
            shrinkMachineLarge.SetShrinkAnimationPlaying(false);
        }

        // The inside particles on both machines stop only after this machine's doors have finished
        // opening.
        yield return new WaitUntil(() =>
        {
            return doors == null || doors.HasFinished();
        });

        if (shrinkMachineLarge)
        {
            shrinkMachineLarge.ServerSetInsideParticlePlaying(false);
        }

        ServerSetInsideParticlePlaying(false);

        // Clearing the handle is what lets ShrinkPlayers start a new sequence.
        shrinkPlayersCoroutine = null;
    }

    /// <summary>
    /// Server only; every receiver, including the server itself, sets the animator bool bOn through
    /// ClientSetAnimationPlaying.
    /// </summary>
    private void SetShrinkAnimationPlaying(bool bPlaying)
    {
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_ANIMATION_PLAYING, RPCRecievers.All, bPlaying);
    }

    private void OnServerPlayerExit(PlayerCharacter playerCharacter)
    {
        // Remove takes out one matching entry and does nothing if the character was not listed.
        charactersInShrinkMachine.Remove(playerCharacter);
    }

    private void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        charactersInShrinkMachine.Add(playerCharacter);
    }

    private void ClientSetAnimationPlaying(HawkNetReader reader, HawkRPCInfo info)
    {
        // The Animator is looked up on every call rather than cached; without one, the RPC changes
        // nothing.
        Animator animator = GetComponent<Animator>();
        if (animator)
        {
            animator.SetBool("bOn", reader.ReadBoolean());
        }
    }

    private void ClientSetInsideParticlePlaying(HawkNetReader reader, HawkRPCInfo info)
    {
        if (insideParticle)
        {
            // The bool sent by ServerSetInsideParticlePlaying decides whether the particle plays
            // or stops.
            if (reader.ReadBoolean())
            {
                insideParticle.Play();
            }
            else
            {
                insideParticle.Stop();
            }
        }
    }

    private void ClientPlaySparksParticle(HawkNetReader reader, HawkRPCInfo info)
    {
        if (sparksParticle)
        {
            sparksParticle.Play();
        }
    }
}
