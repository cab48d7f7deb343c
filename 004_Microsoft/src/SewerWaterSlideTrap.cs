/*
 * While players are on the slide, the server ragdolls them and, on every physics step, pushes each
 * ragdoll part toward a set velocity along forceDirection. It also tells the other peers to play
 * or stop the trap particles. The first entry into characterTrigger starts ServerSimulate on the
 * NetworkCoroutine singleton, and the last exit stops it. forceTrigger entries and exits lock and
 * unlock single players. Pushing starts only after physicsDelay, and bPhysicsActivated tells the
 * enter handler whether to ragdoll a newcomer at once.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class SewerWaterSlideTrap : HawkNetworkBehaviour
{
    // Params
    private byte RPC_CLIENT_SET_TRAP_ON;
    /// <summary>
    /// Size of the target velocity for ragdoll parts, and of the acceleration given to the movement
    /// body.
    /// </summary>
    [SerializeField] private float force = 10.0f;
    /// <summary>
    /// Seconds between the trap-on message and the first push.
    /// </summary>
    [SerializeField] private float physicsDelay = 0.5f;
    
    // Vars
    [SerializeField] private WobblyPlayerCharacterTrigger characterTrigger;
    [SerializeField] private WobblyPlayerCharacterTrigger forceTrigger;
    [SerializeField] private BaseParticle[] trapFXParticles;
    [SerializeField] private Transform forceDirection;
    private Coroutine simulateCoroutine;
    private bool bPhysicsActivated;
    /// <summary>
    /// Timestep of the last applied on/off message; it starts at 0, so a message stamped 0 is never
    /// applied.
    /// </summary>
    private ulong trapOnTimestep;
    
    
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_TRAP_ON = networkObject.RegisterRPC(ClientSetTrapOn, RPCValidateMask.Server | RPCValidateMask.Owner);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        characterTrigger.onServerFirstPlayerEnter += OnServerFirstPlayerEnter;
        characterTrigger.onServerLastPlayerExit += OnServerLastPlayerExit;
        
        forceTrigger.onServerPlayerEnter += OnServerPlayerEnter;
        forceTrigger.onServerPlayerExit += OnServerPlayerExit;
    }

    private void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        // Players who enter before the delay ends are left alone; ServerSimulate locks everyone
        // already overlapping once the delay is over.
        if (bPhysicsActivated == false)
        {
            return;
        }
        RagdollAndLockPlayer(playerCharacter);
    }

    /// <summary>
    /// Runs on every exit, whether or not the player was locked, and restores controls and the
    /// ragdoll lock state.
    /// </summary>
    private void OnServerPlayerExit(PlayerCharacter playerCharacter)
    {
        //Cleanup Player
        PlayerCharacterInput playerInput = playerCharacter.GetPlayerCharacterInput();
        if (playerInput)
        {
            playerInput.EnableControls(playerCharacter.GetPlayerController());
        }
        RagdollController ragdollController = playerCharacter.GetRagdollController();
        if (ragdollController)
        {
            ragdollController.UnlockRagdollState();
        }
    }

    private void RagdollAndLockPlayer(PlayerCharacter playerCharacter)
    {
        if (playerCharacter == null)
        {
            return;
        }
        PlayerCharacterInput playerInput = playerCharacter.GetPlayerCharacterInput();
        if (playerInput)
        {
            playerInput.DisableControls(playerCharacter.GetPlayerController());
        }
        RagdollController ragdollController = playerCharacter.GetRagdollController();
        if (ragdollController)
        {
            ragdollController.Ragdoll();
            ragdollController.LockRagdollState();
        }
    }

    private void OnServerFirstPlayerEnter(PlayerCharacter playerCharacter)
    {
        // The coroutine runs on the NetworkCoroutine instance rather than this behaviour, so it is
        // stopped explicitly in OnServerLastPlayerExit and OnDestroy.
        simulateCoroutine = NetworkCoroutine.Instance.StartCoroutine(ServerSimulate());
    }
    
    private void OnServerLastPlayerExit(PlayerCharacter playerCharacter)
    {
        //Stop everything
        if (simulateCoroutine != null && NetworkCoroutine.InstanceExists)
        {
            NetworkCoroutine.GetRawInstance().StopCoroutine(simulateCoroutine);
            simulateCoroutine = null;
        }
        // Sent to Others only, so this message does not toggle the sender's own particles.
        networkObject.SendRPC(RPC_CLIENT_SET_TRAP_ON, RPCRecievers.Others, HawkNetworkManager.DefaultInstance.GetTimestep(), false);
        bPhysicsActivated = false;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (simulateCoroutine != null && NetworkCoroutine.InstanceExists)
        {
            NetworkCoroutine.GetRawInstance().StopCoroutine(simulateCoroutine);
        }
    }

    private IEnumerator ServerSimulate()
    {
        WaitForFixedUpdate @fixed = new WaitForFixedUpdate();
       
        //Tell everyone's trap to be on
        networkObject.SendRPC(RPC_CLIENT_SET_TRAP_ON, RPCRecievers.Others, HawkNetworkManager.DefaultInstance.GetTimestep(), true);
        // Reset so a restart waits physicsDelay again.
        bPhysicsActivated = false;

        yield return new WaitForSeconds(physicsDelay);
        
        bPhysicsActivated = true;

        List<PlayerCharacter> overlappingPlayers = forceTrigger.GetOverlappingPlayers();
        foreach (PlayerCharacter overlappingPlayer in overlappingPlayers)
        {
            RagdollAndLockPlayer(overlappingPlayer);
        }
        
        while (true)
        {
            yield return @fixed;
            
            overlappingPlayers = forceTrigger.GetOverlappingPlayers();
            Vector3 direction = forceDirection.forward * force;
            foreach (PlayerCharacter playerCharacter in overlappingPlayers)
            {
                foreach (RagdollPart rigidbody in playerCharacter.GetPlayerBody().GetRagdollParts())
                {
                    // Subtracting the velocity steers each part toward the target: with force 10,
                    // a part at rest gets 10 m/s² forward, one at 10 forward gets none, and one at
                    // 15 forward gets 5 m/s² backward. ForceMode.Acceleration ignores mass.
                    rigidbody.GetRigidbody().AddForce(direction - rigidbody.GetRigidbody().velocity, ForceMode.Acceleration);
                }
                // The movement body gets the plain direction as acceleration, with no velocity
                // correction.
                playerCharacter.GetPlayerCharacterMovement().AddForceToBody(direction, ForceMode.Acceleration);
            }
        }
    }

    private void ClientSetTrapOn(HawkNetReader reader, HawkRPCInfo info)
    {
        ulong timestep = reader.ReadUInt64();
        // Stale and repeated messages are dropped: after an off at timestep 120, an on stamped 100
        // arriving later is ignored, and so is a second message in the same timestep.
        if (trapOnTimestep >= timestep)
        {
            return;
        }
        trapOnTimestep = timestep;
        
        //Client activate fluid trap
        if (trapFXParticles != null)
        {
            // The bool is read only when particles exist; it follows the timestep in the order the
            // server writes them.
            bool bIsActive = reader.ReadBoolean();
            if (bIsActive)
            {
                foreach (BaseParticle particle in trapFXParticles)
                {
                    if (particle)
                    {
                        particle.Play();
                    }
                }
            }
            else
            {
                foreach (BaseParticle particle in trapFXParticles)
                {
                    if (particle)
                    {
                        particle.Stop();
                    }
                }
            }
        }
    }
}
