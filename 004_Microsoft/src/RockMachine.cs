/*
 * A crushing machine for a mine, driven by a trigger collider and a minecart animation. The server
 * hides and destroys breakable objects that enter, and tells every peer to break them. Crushed ore
 * goes into a queue and is processed one at a time, only when the cart animation reports it is
 * ready. Processing waits for the crush particle, broadcasts the processing effect, waits for the
 * processing particle, then queues a reward. The server hands that reward to the active miner job
 * when the cart animation ends. Other networked objects are destroyed with an effect, and players
 * who enter are killed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UMod;
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
[RequireComponent(typeof(GUIDComponent))]
public class RockMachine : HawkNetworkBehaviour
{
    [SerializeField] private SoundRoom soundRoom = SoundRoom.Special_Mine;
    /// <summary>
    /// Looping machine sound, created in Awake and stopped in OnDestroy through the sound room
    /// manager.
    /// </summary>
    [SerializeField, EventRef] private string machineSound = "event:/Objects/Mine/Objects_MiningMachine";
    /// <summary>
    /// One-shot played attached to processingTransformSound on each crush.
    /// </summary>
    [SerializeField, EventRef] private string processingSound = "event:/Objects/Mine/Objects_MiningMachine_Clunks";
    [SerializeField] private float soundRoomFade = 2.0f;

    byte RPC_CLIENT_ON_BREAKABLE;
    byte RPC_CLIENT_ON_PROCESSING_ROCK;
    byte RPC_CLIENT_ON_PROCESSING_DONE;
    byte RPC_CLIENT_ON_NON_ROCK_ENTER;
    byte RPC_CLIENT_ON_URANIUM_ACHIEVEMENT_UNLOCKED;
    /// <summary>
    /// Its trigger enter events feed OnCrushColliderTriggerEnter.
    /// </summary>
    [SerializeField] private ColliderTriggerEvent crushColliderTrigger;
    [SerializeField] private BaseParticle rockCrushParticle;
    [SerializeField] private BaseParticle ghostCrushParticle;
    [SerializeField] private BaseParticle nonRockCrushParticle;
    [SerializeField] private Animator mineCartAnimator;
    /// <summary>
    /// Matched to an ore by mineOreType to find its processing particle.
    /// </summary>
    [SerializeField] private ProcessingOreParticle[] processingOreParticles;
    /// <summary>
    /// Shows the ore in the cart, filled over the processing particle's duration and cleared when
    /// the cart run ends.
    /// </summary>
    [SerializeField] private MineCartOre mineCartOre;
    [SerializeField] private Transform processingTransformSound;

    /// <summary>
    /// Crushed ores waiting for the cart, first in, first out.
    /// </summary>
    Queue<MineOreData> pendingOres = new Queue<MineOreData>();
    /// <summary>
    /// Processed ores waiting for the cart run to finish; each OnRockMinecartEnded credits one.
    /// </summary>
    Queue<MineOreData> pendingRewards = new Queue<MineOreData>();
    JobMission activeJob;
    /// <summary>
    /// True from the cart start signal until ProcessNextOre takes an ore, so at most one ore is
    /// processing at a time.
    /// </summary>
    bool bOreProcessingReady;
    FMOD.Studio.EventInstance machineSoundInstance;
    /// <summary>
    /// Compared in the trigger handler so a matching breakable is not handled again.
    /// </summary>
    IRockMachineBreakable lastBreakable;
    /// <summary>
    /// Chosen by PlayCrushed; ProcessOre waits its duration before processing.
    /// </summary>
    BaseParticle lastPlayedRockCrushParticle;
    
    protected override void Awake()
    {
        base.Awake();
        
        if (crushColliderTrigger)
        {
            crushColliderTrigger.onTriggerEnter.AddListener(OnCrushColliderTriggerEnter);
        }

        // Started on every peer in Awake and placed once at the machine's position.
        machineSoundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, machineSound, soundRoomFade);
        machineSoundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
        machineSoundInstance.start();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Checked first, since the instance may not have been created.
        if (machineSoundInstance.isValid())
        {
            machineSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, machineSoundInstance);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ON_BREAKABLE = networkObject.RegisterRPC(ClientOnBreakable);
        RPC_CLIENT_ON_PROCESSING_ROCK = networkObject.RegisterRPC(ClientOnProcessingRock);
        RPC_CLIENT_ON_PROCESSING_DONE = networkObject.RegisterRPC(ClientOnProcessingDone);
        RPC_CLIENT_ON_NON_ROCK_ENTER = networkObject.RegisterRPC(ClientOnNonRockEnter);
        RPC_CLIENT_ON_URANIUM_ACHIEVEMENT_UNLOCKED = networkObject.RegisterRPC(ClientOnUraniumAchievementUnlocked);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    public void AssignJob(JobMission jobMission)
    {
        activeJob = jobMission;
    }

    /// <summary>
    /// Runs on every peer; server-only work is guarded inside the called methods. A breakable needs
    /// an active HawkNetworkBehaviour parent to be handled. Any other networked DynamicObject takes
    /// the non-rock path.
    /// </summary>
    private void OnCrushColliderTriggerEnter(ColliderTriggerEvent colliderTrigger, Collider collider)
    {
        IRockMachineBreakable rockMachineBreakble = collider.GetComponentInParent<IRockMachineBreakable>();
        if (rockMachineBreakble != null)
        {
            if (rockMachineBreakble != lastBreakable)
            {
                HawkNetworkBehaviour networkBehaviour = collider.GetComponentInParent<HawkNetworkBehaviour>();
                if (networkBehaviour && networkBehaviour.gameObject.activeInHierarchy)
                {
                    RockMachineBreakble(rockMachineBreakble, networkBehaviour);
                }
            }
        }
        else
        {
            DynamicObject dynamicObject = collider.GetComponentInParent<DynamicObject>();
            if (dynamicObject && dynamicObject.networkObject != null)
            {
                NonRockEnter(dynamicObject);
            }
        }

        // Checked independently of the branch above. Kill and the broadcast happen on whichever
        // peer detects the player, with no server check here.
        PlayerCharacter playerCharacter = collider.GetComponentElseParent<PlayerCharacter>();
        if (playerCharacter)
        {
            playerCharacter.Kill(0.0f);

            if (networkObject != null)
            {
                networkObject.SendRPC(RPC_CLIENT_ON_NON_ROCK_ENTER, RPCRecievers.All);
            }
        }
    }

    private void NonRockEnter(DynamicObject dynamicObject)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // Destroys the object across the network, then every peer plays the non-rock particle.
        dynamicObject.networkObject.Destroy();
        
        networkObject.SendRPC(RPC_CLIENT_ON_NON_ROCK_ENTER, RPCRecievers.All);
    }

    private void RockMachineBreakble(IRockMachineBreakable breakable, HawkNetworkBehaviour networkBehaviour)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (networkBehaviour)
        {
            // Hidden at once so it stops colliding and vanishes. Network destruction waits 1 s, so
            // the ID sent below can still be found by clients.
            networkBehaviour.gameObject.SetActive(false);
            networkBehaviour.networkObject.Destroy(1.0f);
        }
        
        networkObject.SendRPC(RPC_CLIENT_ON_BREAKABLE, RPCRecievers.All, networkBehaviour.networkObject.GetNetworkID());
    }

    /// <summary>
    /// Runs on every peer from ClientOnBreakable, server included. Break receives this machine.
    /// Only a MineOre continues to OnRockCrushed, which returns early on clients.
    /// </summary>
    private void OnRockMachineBreakble(IRockMachineBreakable breakable, HawkNetworkBehaviour networkBehaviour)
    {
        if (networkBehaviour)
        {
            networkBehaviour.gameObject.SetActive(false);
        }

        if (breakable != null)
        {
            breakable.Break(this);
        }

        if (breakable is MineOre mineOre)
        {
            OnRockCrushed(mineOre);
        }
    }

    private void OnRockCrushed(MineOre mineOre)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // For uranium, the achievement RPC goes only to the owner of the last grabber's
        // controller, carrying that controller's network ID.
        if (mineOre.GetMineOreData().mineOreType == MineOreType.Uranium)
        {
            DynamicObject dynamicObject = mineOre.GetComponent<DynamicObject>();
            if (dynamicObject)
            {
                PlayerController playerController = dynamicObject.GetLastGrabber();
                if (playerController)
                {
                    networkObject.SendRPC(RPC_CLIENT_ON_URANIUM_ACHIEVEMENT_UNLOCKED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
                }
            }
        }
        
        // Always queued; it starts now only if the cart is ready, else when
        // SetOreProcessingReady(true) arrives.
        pendingOres.Enqueue(mineOre.GetMineOreData());
        if (bOreProcessingReady)
        {
            ProcessNextOre();
        }
    }

    /// <summary>
    /// Called from RockMachineAnimation when the FromProcessing state exits. Clears the cart ore on
    /// every peer; the server then credits one pending reward per cart run.
    /// </summary>
    public void OnRockMinecartEnded()
    {
        if (mineCartOre)
        {
            mineCartOre.SetOre(MineOreType.None, false, 0.0f);
        }
        
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        
        if (pendingRewards.Count > 0)
        {
            MineOreData mineOreData = pendingRewards.Dequeue();
            if (mineOreData != null)
            {
                ServerHandleSuccessfullOre(mineOreData);
            }
        }
    }

    private void ServerHandleSuccessfullOre(MineOreData mineOreData)
    {
        if (activeJob != null && mineOreData != null)
        {
            // Only a MinerJobMission is credited; other job types leave the ore uncredited.
            MinerJobMission minerJobMission = activeJob as MinerJobMission;
            if (minerJobMission)
            {
                minerJobMission.OnServerSuccessfulOre(mineOreData);
            }
        }
    }

    public void OnRockMinecartStarted()
    {
        SetOreProcessingReady(true);
    }

    private void ProcessNextOre()
    {
        if (pendingOres.Count == 0 || !bOreProcessingReady)
        {
            return;
        }
        // Cleared before starting, so later ores wait for the next cart start signal.
        SetOreProcessingReady(false);

        MineOreData mineOreData = pendingOres.Dequeue();
        StartCoroutine(ProcessOre(mineOreData));
    }

    /// <summary>
    /// Rock and Ghost pick their particle; any other value leaves none, so ProcessOre skips its
    /// initial wait. Each call also pulses the harvesting sound parameter.
    /// </summary>
    public void PlayCrushed(RockMachineCrush rockMachineCrush)
    {
        lastPlayedRockCrushParticle = null;
        switch (rockMachineCrush)
        {
            case RockMachineCrush.Rock : lastPlayedRockCrushParticle = rockCrushParticle; break;
            case RockMachineCrush.Ghost: lastPlayedRockCrushParticle = ghostCrushParticle; break;
        }

        if (lastPlayedRockCrushParticle)
        {
            lastPlayedRockCrushParticle.Play();
        }

        if (processingTransformSound)
        {
            WobblySoundRoomManager.PlayOneShotAttached(soundRoom, processingSound, processingTransformSound.gameObject);
        }

        StartCoroutine(MachineSoundInstance_IEnumerator());
    }
    
    /// <summary>
    /// Timing example: a 2 s crush particle and a 3 s processing particle send the processing RPC
    /// at 2 s, then queue the reward and send the done RPC at 5 s.
    /// </summary>
    private IEnumerator ProcessOre(MineOreData ore)
    {
        if (lastPlayedRockCrushParticle)
        {
            yield return new WaitForSeconds(lastPlayedRockCrushParticle.GetLongestDuration());
        }

        BaseParticle processingParticle = Array.Find(processingOreParticles, x => x.mineOreType == ore.mineOreType).processParticle;

        // Carries the ore type as a byte plus bProcessFull, read in that order by
        // ClientOnProcessingRock.
        networkObject.SendRPC(RPC_CLIENT_ON_PROCESSING_ROCK, RPCRecievers.All, (byte)ore.mineOreType, ore.bProcessFull);

        if (processingParticle)
        {
            float time = processingParticle.GetLongestDuration();
            yield return new WaitForSeconds(time);
        }
        
        pendingRewards.Enqueue(ore);
            
        networkObject.SendRPC(RPC_CLIENT_ON_PROCESSING_DONE, RPCRecievers.All);
    }

    /// <summary>
    /// Sets IsHarvesting to 1 for 0.1 s, then back to 0, on the looping machine sound.
    /// </summary>
    private IEnumerator MachineSoundInstance_IEnumerator()
    {
        if (machineSoundInstance.isValid())
        {
            machineSoundInstance.setParameterByName("IsHarvesting", 1.0f);
        }
        
        yield return new WaitForSeconds(0.1f);

        if (machineSoundInstance.isValid())
        {
            machineSoundInstance.setParameterByName("IsHarvesting", 0.0f);
        }
    }

    void ClientOnUraniumAchievementUnlocked(HawkNetReader reader, HawkRPCInfo info)
    {
        uint playerControllerID = reader.ReadUInt32();
        // Every peer that gets the RPC resolves the controller, but only the local one unlocks.
        PlayerController playerController = GameInstance.Instance.GetPlayerControllerByNetworkID(playerControllerID);
        if (playerController && playerController.IsLocal())
        {
            AchievementManager.Instance.UnlockAchievement(WobblyAchievement.PROCESS_URANIUM_IN_MINE_MACHINE, playerController);
        }
    }

    private void ClientOnBreakable(HawkNetReader reader, HawkRPCInfo info)
    {
        uint networkID = reader.ReadUInt32();
        // The breakable is looked up on the same object as the resolved network behaviour.
        HawkNetworkBehaviour networkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(networkID);
        if (networkBehaviour)
        {
            IRockMachineBreakable rockMachineBreakble = networkBehaviour.GetComponent<IRockMachineBreakable>();
            if (rockMachineBreakble != null)
            {
                OnRockMachineBreakble(rockMachineBreakble, networkBehaviour);
            }
        }
    }

    private void ClientOnProcessingRock(HawkNetReader reader, HawkRPCInfo info)
    {
        MineOreType mineOreType = (MineOreType)reader.ReadByte();
        bool bProcessFull = reader.ReadBoolean();
        
        BaseParticle processingParticle = Array.Find(processingOreParticles, x => x.mineOreType == mineOreType).processParticle;
        if (processingParticle)
        {
            processingParticle.Play();
            if (mineCartOre)
            {
                // Fills the cart ore over the same duration the processing particle plays.
                mineCartOre.SetOre(mineOreType, bProcessFull, processingParticle.GetLongestDuration());
            }
        }
    }

    private void ClientOnNonRockEnter(HawkNetReader reader, HawkRPCInfo info)
    {
        if (nonRockCrushParticle)
        {
            nonRockCrushParticle.Play();
        }
    }

    private void ClientOnProcessingDone(HawkNetReader reader, HawkRPCInfo info)
    {
        if (mineCartAnimator)
        {
            // Advances the cart animation; its state exits call back through RockMachineAnimation
            // into OnRockMinecartStarted and OnRockMinecartEnded.
            mineCartAnimator.SetTrigger("tFilled");
        }
    }

    public void SetOreProcessingReady(bool bOreProcessingReady)
    {
        this.bOreProcessingReady = bOreProcessingReady;

        // Becoming ready immediately pulls the next queued ore, if any.
        if (bOreProcessingReady)
        {
            ProcessNextOre();
        }
    }

    public JobMission GetActiveJob()
    {
        return activeJob;
    }
}
