/*
 * Runs a central pillar puzzle. The server records the pillars hooked to it, in order, and
 * broadcasts each new hooked count. Every receiver then replays a glow over the stage list. When
 * the count reaches the stage total, the server compares each hooked pillar's type with that
 * stage's correctType. A full match broadcasts a beam animation toward the door end, and a later
 * broadcast opens the door found by GUID; a mismatch plays the wrong cue and clears the list,
 * which broadcasts a zero count and fades every glow.
 */
using PlaytoneSoundRoomPro;
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;

public class AncientTrialBeamPillarMain : HawkNetworking.HawkNetworkBehaviour
{
    /// <summary>
    /// Ordered stage slots: entry i glows once at least i+1 pillars are hooked, and its correctType
    /// must match the i-th hooked pillar. Its Length also sizes the hooked list and is the count
    /// that starts the check.
    /// </summary>
    [SerializeField] private AncientTrialBeamPillarMainData[] stages;
    [SerializeField] private Transform beamDoorStartTransform;
    [SerializeField] private Transform beamDoorEndTransform;
    [SerializeField] private LineRenderer beamRenderer;
    /// <summary>
    /// Parsed as a Guid in OnComplete; a string that does not parse means the door is never opened.
    /// </summary>
    [SerializeField] private string pillarDoorGUIDStr;

    [SerializeField] private SoundRoomData soundRoom;
    [SerializeField] private BaseParticle hintParticle;

    /// <summary>
    /// Glow level passed to AnimateGlow for hooked stages; unhooked stages animate to 0 instead.
    /// </summary>
    [SerializeField] private float maxGlow = 5f;
    [SerializeField, FMODUnity.EventRef] private string partFilledSound = "event:/Objects/TrialsMission/Objects_Trial1_CentrePillar_PartFilled";
    [SerializeField, FMODUnity.EventRef] private string correctSound = "event:/Objects/TrialsMission/Objects_Trial1_CentrePillar_FilledUp_Correct";
    [SerializeField, FMODUnity.EventRef] private string wrongSound = "event:/Objects/TrialsMission/Objects_Trial1_CentrePillar_FilledUp_Wrong";
    [SerializeField, FMODUnity.EventRef] private string beamSound = "event:/Objects/TrialsMission/Objects_Trial1_LightBeam";
    [SerializeField, FMODUnity.EventRef] private string checkingSound = "event:/Objects/TrialsMission/Objects_Trial1_CentrePillar_CheckingOrder";

    /// <summary>
    /// Ids filled in by RegisterRPCs and passed as the first argument of SendRPC, so they have no
    /// meaning until registration has run.
    /// </summary>
    private byte RPC_CLIENT_SET_HOOKED_INDEX;
    private byte RPC_CLIENT_ON_COMPLETE;
    private byte RPC_CLIENT_CENTER_ON_WRONG;
    private byte RPC_CLIENT_CENTER_ON_CORRECT;
    private byte RPC_CLIENT_SHOOT_COMPLETE_BEAM;
    private byte RPC_CLIENT_PLAY_CHECKING_SOUND;

    /// <summary>
    /// Filled only on the server, by AddHookedStage; clients know just hookedIndex, so the type
    /// check in Animate runs on the server alone. Created on first use, so it stays null until the
    /// first hook.
    /// </summary>
    private List<AncientTrialBeamPillar> hookedStages;
    /// <summary>
    /// Count of hooked pillars: the server increments it, and every receiver overwrites it from the
    /// single byte in the SET_HOOKED_INDEX payload.
    /// </summary>
    private byte hookedIndex;
    /// <summary>
    /// Handle of the running Animate coroutine, set to null when Animate finishes its glows, so
    /// ShootCompleteBeamAnimation can tell whether to wait.
    /// </summary>
    private Coroutine animateCoroutine;

    private FMOD.Studio.EventInstance partFilledSoundInstance;
    private FMOD.Studio.EventInstance beamSoundInstance;
    private FMOD.Studio.EventInstance completeSoundInstance;

    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_HOOKED_INDEX = networkObject.RegisterRPC(ClientSetHookedIndex);
        RPC_CLIENT_ON_COMPLETE = networkObject.RegisterRPC(ClientOnComplete);
        RPC_CLIENT_SHOOT_COMPLETE_BEAM = networkObject.RegisterRPC(ClientShootCompleteBeam);
        RPC_CLIENT_CENTER_ON_CORRECT = networkObject.RegisterRPC(ClientOnCenterCorrect);
        RPC_CLIENT_CENTER_ON_WRONG = networkObject.RegisterRPC(ClientOnCenterWrong);
        RPC_CLIENT_PLAY_CHECKING_SOUND = networkObject.RegisterRPC(ClientPlayCheckingSound);
    }

    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    /// <summary>
    /// Any sound instance still valid is stopped immediately and released, so none created by this
    /// object keeps playing after it is destroyed.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (partFilledSoundInstance.isValid())
        {
            partFilledSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, partFilledSoundInstance);
        }

        if (beamSoundInstance.isValid())
        {
            beamSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, beamSoundInstance);
        }

        if (completeSoundInstance.isValid())
        {
            completeSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, completeSoundInstance);
        }
    }

    /// <summary>
    /// Server-side entry point that appends a pillar and broadcasts the new count; on a client,
    /// before networking exists, or with a destroyed pillar it does nothing.
    /// </summary>
    public void AddHookedStage(AncientTrialBeamPillar hookedStage)
    {
        if (networkObject == null || !hookedStage)
        {
            return;
        }

        if (!networkObject.IsServer())
        {
            return;
        }

        if (hookedStages == null)
        {
            // Capacity starts at the stage count and the list never grows past it, so the check
            // below caps hooks at stages.Length; with 3 stages, a fourth call logs an error and is
            // ignored.
            hookedStages = new List<AncientTrialBeamPillar>(stages.Length);
        }

        if (hookedIndex >= hookedStages.Capacity)
        {
            Debug.LogError("Max hooked already reached!");
            return;
        }

        hookedStages.Add(hookedStage);
        hookedIndex += 1;

        // The count goes to All receivers, the server included, and each of them restarts Animate
        // through ClientSetHookedIndex.
        networkObject.SendRPC(RPC_CLIENT_SET_HOOKED_INDEX, true, HawkNetworking.RPCRecievers.All, hookedIndex);
    }

    /// <summary>
    /// Server-only reset: turns each hooked pillar that still exists off, empties the list, and
    /// broadcasts a zero count, so every receiver's Animate fades all stages to 0 and stops the
    /// part-filled sound.
    /// </summary>
    public void ClearHookedStages()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        for (int i = 0; i < hookedStages.Count; i++)
        {
            if (hookedStages[i])
            {
                hookedStages[i].SetOn(false);
            }
        }

        hookedStages.Clear();

        hookedIndex = 0;

        networkObject.SendRPC(RPC_CLIENT_SET_HOOKED_INDEX, true, HawkNetworking.RPCRecievers.All, hookedIndex);
    }

    /// <summary>
    /// Reached through the ON_COMPLETE RPC. A bad GUID string, no component for that GUID, or no
    /// door component on it each end without effect.
    /// </summary>
    private void OnComplete()
    {
        if(Guid.TryParse(pillarDoorGUIDStr, out Guid guid))
        {
            GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(guid);

            if (guidComponent)
            {
                AncientTrialBeamPillarDoor door = guidComponent.GetComponent<AncientTrialBeamPillarDoor>();

                if (door)
                {
                    door.SetOpen(true);
                }
            }
        }
    }

    /// <summary>
    /// Started on each receiver of SHOOT_COMPLETE_BEAM; it first waits for any still-running
    /// Animate, so the glow finishes before the beam shows.
    /// </summary>
    private IEnumerator ShootCompleteBeamAnimation()
    {
        if (animateCoroutine != null)
        {
            yield return animateCoroutine;
        }

        if (beamRenderer)
        {
            // Addressed to the server receiver rather than All, so the correct cue starts through
            // ClientOnCenterCorrect there.
            networkObject.SendRPC(RPC_CLIENT_CENTER_ON_CORRECT, HawkNetworking.RPCRecievers.Server);

            // Both points start at the start transform, giving a zero-length beam that BeamGrow
            // then stretches by moving point 1.
            beamRenderer.positionCount = 2;

            if (beamDoorStartTransform)
            {
                beamRenderer.SetPosition(0, beamDoorStartTransform.position);
                beamRenderer.SetPosition(1, beamDoorStartTransform.position);
            }

            if (!beamSoundInstance.isValid() && !string.IsNullOrEmpty(beamSound) && beamDoorStartTransform && beamDoorEndTransform)
            {
                beamSoundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, beamSound);

                // The beam sound sits halfway between the two ends; ends at (0,0,0) and (0,10,0)
                // place it at (0,5,0).
                Vector3 middleOfpillarPosition = Vector3.Lerp(beamDoorStartTransform.position, beamDoorEndTransform.position, 0.5f);

                beamSoundInstance.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(middleOfpillarPosition));
                beamSoundInstance.start();
            }

            beamRenderer.enabled = true;

            if (beamDoorEndTransform)
            {
                yield return BeamGrow(beamDoorEndTransform.position, 0.2f);
            }

            // Only the server sends ON_COMPLETE, once the beam has reached the door end, and every
            // receiver then runs OnComplete.
            if (networkObject.IsServer())
            {
                networkObject.SendRPC(RPC_CLIENT_ON_COMPLETE, true, HawkNetworking.RPCRecievers.All);
            }

            yield return new WaitForSeconds(2f);

            // After a 2 second hold, point 1 is pulled back to the start, so the beam shrinks to
            // nothing before it is hidden.
            if (beamDoorStartTransform)
            {
                yield return BeamGrow(beamDoorStartTransform.position, 0.2f);
            }

            // triggerCue lets the FMOD event move past its sustain point rather than cutting it
            // off. The handle is then released and cleared, so a later beam creates a fresh
            // instance.
            if (beamSoundInstance.isValid())
            {
                beamSoundInstance.triggerCue();
                WobblySoundRoomManager.ReleaseInstance(soundRoom, beamSoundInstance);
                beamSoundInstance.clearHandle();
            }

            beamRenderer.enabled = false;
        }
    }

    /// <summary>
    /// Moves beam point 1 from its current position toward targetPosition over the given seconds,
    /// measured with Time.time. The yield comes before each update, so the first move happens a
    /// frame later. Vector3.Lerp clamps t, so the final pass, where t is past 1, lands exactly on
    /// the target. With seconds 0.2, a frame 0.1 s in gives t = 0.5 and the midpoint.
    /// </summary>
    private IEnumerator BeamGrow(Vector3 targetPosition, float seconds)
    {
        if (!beamRenderer)
        {
            yield break;
        }

        float time = Time.time;
        float t = 0;

        Vector3 currentPos = beamRenderer.GetPosition(1);

        while (t <= 1f)
        {
            yield return null;

            t = (Time.time - time) / seconds;

            Vector3 newPosition = Vector3.Lerp(currentPos, targetPosition, t);

            beamRenderer.SetPosition(1, newPosition);
        }
    }

    /// <summary>
    /// Runs on every receiver after each count change. It starts or stops the part-filled sound,
    /// then glows the first hookedIndex stages to maxGlow and the rest to 0 over 2 seconds. It
    /// waits for all of those glows, and then only the server judges the order.
    /// </summary>
    private IEnumerator Animate()
    {
        int i = 0;

        List<Coroutine> stageAnimateCoroutines = new List<Coroutine>();

        // Any hooked pillar keeps the part-filled sound running; a zero count fades it out and
        // clears the handle so it can be created again.
        if (hookedIndex > 0)
        {
            if (!partFilledSoundInstance.isValid())
            {
                partFilledSoundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, partFilledSound);
                partFilledSoundInstance.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(transform.position));
                partFilledSoundInstance.start();
            }
        }
        else
        {
            if (partFilledSoundInstance.isValid())
            {
                partFilledSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                WobblySoundRoomManager.ReleaseInstance(soundRoom, partFilledSoundInstance);
                partFilledSoundInstance.clearHandle();
            }
        }

        // Once every stage slot is filled, the server asks all receivers to play the checking cue
        // alongside the glow.
        if (hookedIndex == stages.Length)
        {
            if (networkObject.IsServer())
            {
                networkObject.SendRPC(RPC_CLIENT_PLAY_CHECKING_SOUND, HawkNetworking.RPCRecievers.All);
            }
        }

        // i carries over into the second loop: with 4 stages and hookedIndex 2, stages 0 and 1
        // glow up and stages 2 and 3 glow down.
        for (; i < hookedIndex; i++)
        {
            stageAnimateCoroutines.Add(StartCoroutine(stages[i].AnimateGlow(maxGlow, 2f)));
        }

        for (; i < stages.Length; i++)
        {
            stageAnimateCoroutines.Add(StartCoroutine(stages[i].AnimateGlow(0f, 2f)));
        }

        // The glows run in parallel; yielding each Coroutine in turn waits until all of them have
        // finished.
        foreach (Coroutine stageAnimateCoroutine in stageAnimateCoroutines)
        {
            yield return stageAnimateCoroutine;
        }

        // Cleared before the check, so a beam animation started afterwards on this peer does not
        // wait on a finished run.
        animateCoroutine = null;

        if (networkObject != null && networkObject.IsServer())
        {
            // Fewer hooked pillars than stages means nothing happens yet; only a full list is
            // judged.
            bool allCorrect = hookedStages.Count == stages.Length;

            if (allCorrect)
            {
                // Compares slot by slot and stops at the first destroyed pillar or wrong type;
                // types A,B,C hooked against expected A,C,B fail at j = 1.
                for (int j = 0; j < stages.Length; j++)
                {
                    if (!hookedStages[j])
                    {
                        allCorrect = false;
                    }
                    else
                    {
                        allCorrect = hookedStages[j].GetPillarType() == stages[j].correctType;
                    }

                    if (!allCorrect)
                    {
                        break;
                    }
                }

                if (allCorrect)
                {
                    networkObject.SendRPC(RPC_CLIENT_SHOOT_COMPLETE_BEAM, true, HawkNetworking.RPCRecievers.All);
                }
                else
                {
                    // The wrong cue goes to the server receiver only, then ClearHookedStages
                    // rebroadcasts a zero count.
                    networkObject.SendRPC(RPC_CLIENT_CENTER_ON_WRONG, HawkNetworking.RPCRecievers.Server);

                    ClearHookedStages();
                }
            }
        }
    }

    /// <summary>
    /// Like every handler below, it returns early unless the host sent the RPC.
    /// </summary>
    private void ClientPlayCheckingSound(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        if (!string.IsNullOrEmpty(checkingSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, checkingSound, transform.position);
        }
    }

    /// <summary>
    /// Plays the wrong cue and the hint particle at this pillar's position.
    /// </summary>
    private void ClientOnCenterWrong(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        if (!string.IsNullOrEmpty(wrongSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, wrongSound, transform.position);
        }

        if (hintParticle)
        {
            hintParticle.Play();
        }
    }

    private void ClientOnCenterCorrect(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        // Only one correct-sound instance is created; while it stays valid, further calls do
        // nothing.
        if (!string.IsNullOrEmpty(correctSound) && !completeSoundInstance.isValid())
        {
            completeSoundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, correctSound);
            completeSoundInstance.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(transform.position));
            completeSoundInstance.start();
        }
    }

    private void ClientShootCompleteBeam(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        StartCoroutine(ShootCompleteBeamAnimation());
    }

    private void ClientOnComplete(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        OnComplete();
    }

    /// <summary>
    /// Applies the broadcast count and restarts Animate. The glow coroutines an earlier run already
    /// started are separate and are not stopped here.
    /// </summary>
    private void ClientSetHookedIndex(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        hookedIndex = reader.ReadByte();

        if (animateCoroutine != null)
        {
            StopCoroutine(animateCoroutine);
        }

        animateCoroutine = StartCoroutine(Animate());
    }
}
