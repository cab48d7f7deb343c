/*
 * Drives the basement car machine's sounds. On Start, the control panel idle sound always starts
 * when it is configured. The vat sound starts only if the basement mission is not completed and
 * the active basement mission has no jelly car built. An animation event raises a parameter on the
 * vat sound. OnDestroy stops both and releases them through the same sound room.
 */
using System;
using FMOD.Studio;
using UnityEngine;

[DisallowMultipleComponent]
public class JellyManBasementCarMachine : MonoBehaviour
{
    [SerializeField]
    private SoundRoomData soundRoom;
    [SerializeField]
    private Transform soundTransformVAT;
    [SerializeField]
    private Transform soundTransformControlPanel;
    [SerializeField]
    [WorldMission(new Type[] { })]
    private string basementMission;
    [SerializeField]
    [FMODUnity.EventRef]
    private string soundVAT = "event:/Objects/JellyManMission/Objects_JellyMission_JellyCarMachine_Vats";
    [SerializeField]
    [FMODUnity.EventRef]
    private string controlPanelSound = "event:/Objects/JellyManMission/Objects_JellyMission_JellyCarMachine_Panel_Idle";

    private EventInstance eventInstance_VAT;
    private EventInstance eventInstance_ControlPanel;

    private void Start()
    {
        if (!string.IsNullOrEmpty(controlPanelSound) && soundTransformControlPanel)
        {
            eventInstance_ControlPanel = WobblySoundRoomManager.CreateInstance(soundRoom, controlPanelSound, 1f);
            // The position is set once, so the sound does not follow the transform if it moves
            // later.
            eventInstance_ControlPanel.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(soundTransformControlPanel.position));
            eventInstance_ControlPanel.start();
        }
        Guid missionGuid;
        // An unparseable mission GUID skips the completion check instead of stopping.
        if (Guid.TryParse(basementMission, out missionGuid) && UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGuid))
        {
            return;
        }
        WorldMissionWobblyIslandJellyManBasement mission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandJellyManBasement>();
        // With no active basement mission, the vat sound still plays.
        if (mission && mission.IsJellyCarBuilt())
        {
            return;
        }
        if (!string.IsNullOrEmpty(soundVAT) && soundTransformVAT)
        {
            eventInstance_VAT = WobblySoundRoomManager.CreateInstance(soundRoom, soundVAT, 1f);
            eventInstance_VAT.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(soundTransformVAT.position));
            eventInstance_VAT.start();
        }
    }

    public void AnimationEvent_Started()
    {
        // Does nothing when the vat sound was never started.
        if (eventInstance_VAT.isValid())
        {
            eventInstance_VAT.setParameterByName("IsJellyCarBodyBuilt", 1f, false);
        }
    }

    private void OnDestroy()
    {
        if (eventInstance_VAT.isValid())
        {
            eventInstance_VAT.stop(STOP_MODE.IMMEDIATE);
            // Released through the manager with the same soundRoom used to create it.
            WobblySoundRoomManager.ReleaseInstance(soundRoom, eventInstance_VAT);
        }
        if (eventInstance_ControlPanel.isValid())
        {
            eventInstance_ControlPanel.stop(STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, eventInstance_ControlPanel);
        }
    }
}
