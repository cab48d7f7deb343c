/*
 * Runs the coin puzzle: the server picks a random code of distinct entries, one per slot, and
 * every peer shows it and reacts to the result. PuzzleCoinMachineCodesData carries the code as raw
 * bytes. The server assigns each door's correct prefab, broadcasts the code, and repeats a
 * show-display RPC so late joiners also see the order. Door events feed completeCount. A wrong
 * coin resets every door and, on the server, draws a new code. Once all doors are correct, a
 * host-sent completion RPC hides the displays, stops the waterfall, plays camera cutscenes for
 * nearby players, and on the server fades the water object found by GUID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using FMODUnity;
using FMOD.Studio;

/// <summary>
/// Class that holds all potential puzzle codes, network serializable
/// </summary>
public class PuzzleCoinMachineCodesData : IHawkMessage
{
    /// <summary>
    /// Each byte is an index into the machine's potentialCodes; entry i belongs to input i and
    /// display i.
    /// </summary>
    public byte[] codes;
    public void Deserialize(HawkNetReader reader)
    {
        // No length is written or read, so the array must already have the sender's length; with 3
        // inputs exactly 3 bytes are read.
        for (int i = 0; i < codes.Length; ++i)
        {
            codes[i] = reader.ReadByte();
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        for (int i = 0; i < codes.Length; ++i)
        {
            writer.Write(codes[i]);
        }
    }
}

/// <summary>
/// Class that the puzzle coin machine uses to display one part of the code
/// </summary>
[Serializable]
public class PuzzleCoinMachineDisplay
{
    public MeshRenderer renderer;
    public MeshFilter meshFilter;
}

/// <summary>
/// Class that holds the potential data of the puzzle code, i.e. the mesh of the object/coin that should be inserted, and the correct door prefab
/// </summary>
[Serializable]
public class PuzzleCoinMachineData
{
    /// <summary>
    /// displayMesh is what the display shows for this entry; puzzlePrefab is the coin prefab the
    /// door compares against.
    /// </summary>
    public Mesh displayMesh;
    public HawkNetworkBehaviour puzzlePrefab;
}


/// <summary>
/// Machine that accepts inputs to check if it is correct with randomly generated predefined codes
/// </summary>
public class PuzzleCoinMachine : HawkNetworkBehaviour
{
    [SerializeField]
    private PuzzleCoinMachineData[] potentialCodes;
    [SerializeField]
    private float showDisplayEverySeconds = 5f;
    [SerializeField]
    private float eachDisplayShowTime = 1f;
    [SerializeField]
    private PuzzleCoinDoor[] inputs;
    [SerializeField]
    private PuzzleCoinMachineDisplay[] codeDisplays;
    [SerializeField]
    private Animator waterAnimator;
    [SerializeField]
    private string puzzleCoinWaterGuidStr_Flowing;
    [SerializeField]
    private float playerRadius = 10f;
    [SerializeField]
    private float hideFlowingWaterTime = 2f;
    [SerializeField]
    private CameraFocusTransition completedCameraFocus;
    [SerializeField]
    private Transform centerRoomTransform;
    [SerializeField]
    private CameraFocusLookAt waterfallCameraFocus;
    [SerializeField]
    private float showWaterFallCameraFor = 1f;
    [SerializeField, EventRef]
    private string allCorrectSound;
    [SerializeField, EventRef]
    private string wrongSound;
    [SerializeField, EventRef]
    private string showOrderSound;
    [SerializeField, EventRef]
    private string waterFallSound;
    [SerializeField]
    private SoundRoomData soundRoomData;

    private PuzzleCoinMachineCodesData data = new PuzzleCoinMachineCodesData();
    /// <summary>
    /// Number of doors reported correct since the last reset; reaching inputs.Length completes the
    /// puzzle.
    /// </summary>
    private int completeCount;
    private Coroutine showCodesCoroutine;
    private Guid puzzleCoinWaterGuid_Flowing;
    private PuzzleCoinWater flowingWater;
    private bool bIsCompleted;
    /// <summary>
    /// Looping waterfall sound, created once in NetworkStart and stopped either on completion or on
    /// destroy.
    /// </summary>
    private EventInstance waterInstance;

    private byte RPC_CLIENT_ON_CORRECT;
    private byte RPC_CLIENT_ON_WRONG;
    private byte RPC_CLIENT_SEND_DATA;
    private byte RPC_CLIENT_SHOW_DISPLAY;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SEND_DATA = networkObject.RegisterRPC(ClientSendData);
        RPC_CLIENT_SHOW_DISPLAY = networkObject.RegisterRPC(ClientShowDisplay);
        RPC_CLIENT_ON_CORRECT = networkObject.RegisterRPC(ClientOnCorrect);
        RPC_CLIENT_ON_WRONG = networkObject.RegisterRPC(ClientOnWrong);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Needs a sound event and the animator, whose position is used as the sound's 3D position.
        if (!waterInstance.isValid() && !string.IsNullOrEmpty(waterFallSound) && waterAnimator)
        {
            waterInstance = WobblySoundRoomManager.CreateInstance(soundRoomData, waterFallSound);
            waterInstance.set3DAttributes(waterAnimator.transform.position.To3DAttributes());
            waterInstance.start();
        }

        if (inputs != null)
        {
            // Subscribed on every peer; door results arrive through door RPCs, so each peer keeps
            // its own completeCount.
            for (int i = 0; i < inputs.Length; ++i)
            {
                if (inputs[i])
                {
                    inputs[i].onCorrect += OnCorrectCode;
                    inputs[i].onWrong += OnWrongCode;
                }
            }
        }

        if (data.codes == null)
        {
            // Allocated before any code RPC arrives, because Deserialize fills an existing array
            // of inputs.Length bytes.
            data.codes = new byte[inputs.Length];
        }

        // generate codes
        if (networkObject.IsServer())
        {
            GenerateCode();
            // start loop process of always showing the codes in case a player joins late
            StartCoroutine(ServerDisplayUpdate());
        }

        // Track where the water flows from
        if (Guid.TryParse(puzzleCoinWaterGuidStr_Flowing, out puzzleCoinWaterGuid_Flowing))
        {
            // Handles a water object that is already registered now and, through the callback, one
            // that registers later.
            GUIDComponent component = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(puzzleCoinWaterGuid_Flowing);
            if (component)
            {
                OnPuzzleCoinWaterAssigned(component);
            }
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(puzzleCoinWaterGuid_Flowing, OnPuzzleCoinWaterAssigned);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Only unregisters if the manager still exists, so teardown order does not matter here.
        if (UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(puzzleCoinWaterGuid_Flowing, OnPuzzleCoinWaterAssigned);
        }

        if (waterInstance.isValid())
        {
            waterInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoomData, waterInstance);
        }
    }

    private void GenerateCode()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            Debug.LogError("NetworkObject is null or you are calling this from a client");
            return;
        }

        // Each input needs its own distinct entry, so there must be at least as many potential
        // codes as inputs.
        if (potentialCodes == null || potentialCodes.Length < inputs.Length)
        {
            Debug.LogError("There isn't enough potential codes to generate codes for the amount of inputs are assigned!");
            return;
        }
        if (inputs.Length != codeDisplays.Length)
        {
            Debug.LogError("Inputs and displays count do not match");
            return;
        }

        // do code generation here
        var codes = data.codes;

        // Draws without replacement. Example: with 5 potential codes and 3 inputs the pool is
        // [0,1,2,3,4]; drawing index 2 gives code 2 and leaves [0,1,3,4], and so on, so no code
        // repeats.
        List<byte> usableCodes = new();
        for (byte i = 0; i < (byte)potentialCodes.Length; ++i)
        {
            usableCodes.Add(i);
        }
        for (int i = 0; i < codes.Length; ++i)
        {
            int index = UnityEngine.Random.Range(0, usableCodes.Count);
            codes[i] = usableCodes[index];
            usableCodes.RemoveAt(index);
        }

        // assign which actual door goes with which input
        for (int i = 0; i < inputs.Length; ++i)
        {
            // Door i must receive the prefab of the entry shown on display i.
            inputs[i].SetCorrectPrefab(potentialCodes[codes[i]].puzzlePrefab);
        }

        // The broadcast also reaches the server, which unpacks the same bytes into its own array.
        networkObject.SendRPC(RPC_CLIENT_SEND_DATA, true, RPCRecievers.All, data.SerializeNonAlloc());
    }

    private IEnumerator ServerDisplayUpdate()
    {
        var wait = new WaitForSeconds(showDisplayEverySeconds);
        // The loop ends once all doors are correct; a wrong coin resets completeCount to 0, so the
        // loop keeps running through resets.
        while (completeCount < inputs.Length)
        {
            networkObject.SendRPC(RPC_CLIENT_SHOW_DISPLAY, RPCRecievers.All);
            yield return wait;
        }
    }

    private void OnCorrectCode(PuzzleCoinDoor coinDoor)
    {
        // Further correct reports after completion are ignored, so the completion RPC goes out
        // once.
        if (completeCount >= inputs.Length)
        {
            return;
        }

        completeCount++;

        // Only the server announces completion; other peers only count.
        if (completeCount >= inputs.Length && networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_ON_CORRECT, true, RPCRecievers.All);
        }
    }

    private void OnWrongCode(PuzzleCoinDoor coinDoor)
    {
        // Every peer resets its doors locally; only the server announces the failure and draws a
        // new code, which also reassigns each door's prefab.
        ResetAllInputs();

        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_ON_WRONG, RPCRecievers.All);

            // pick new codes
            GenerateCode();
        }
    }

    private void OnPuzzleCoinWaterAssigned(GUIDComponent component)
    {
        flowingWater = component.GetComponent<PuzzleCoinWater>();
        // A water object that registers after completion is stopped at once with zero fade time.
        if (flowingWater && bIsCompleted)
        {
            flowingWater.StopFlowingWater(0);
        }
    }

    private void ResetAllInputs()
    {
        completeCount = 0;
        if (inputs != null)
        {
            for (int i = 0; i < inputs.Length; ++i)
            {
                if (inputs[i])
                {
                    inputs[i].ResetPuzzle();
                }
            }
        }
    }

    private IEnumerator ShowDisplay_Enumerator()
    {
        // Nothing is shown until the code bytes match the display count.
        if (data.codes == null || codeDisplays.Length != data.codes.Length)
        {
            yield break;
        }

        for (int i = 0; i < codeDisplays.Length; ++i)
        {
            // Displays light up one at a time in code order. Example: 3 displays at 1 s each take
            // about 3 s, inside the default 5 s repeat.
            float time = Time.time;

            var codeDisplay = codeDisplays[i];
            var potentialData = potentialCodes[data.codes[i]];
            if (codeDisplay.meshFilter)
            {
                codeDisplay.meshFilter.sharedMesh = potentialData.displayMesh;
            }

            if (codeDisplays[i].renderer)
            {
                codeDisplays[i].renderer.enabled = true;
            }

            if (!string.IsNullOrEmpty(showOrderSound))
            {
                WobblySoundRoomManager.PlayOneShot(soundRoomData, showOrderSound, transform.position);
            }

            while (Time.time - time <= eachDisplayShowTime)
            {
                yield return null;
            }

            if (codeDisplays[i].renderer)
            {
                codeDisplays[i].renderer.enabled = false;
            }
        }
    }

    /// <summary>
    /// Waits the same camera durations the cutscene uses plus 0.2 s, so the water fades after the
    /// camera shots. Example: focus durations 1 and 2 and a 1 s hold give 4.2 s.
    /// </summary>
    private IEnumerator HideFlowingWater()
    {
        if (waterfallCameraFocus)
        {
            yield return new WaitForSeconds(waterfallCameraFocus.GetDuration() + showWaterFallCameraFor);
        }

        if (completedCameraFocus)
        {
            yield return new WaitForSeconds(completedCameraFocus.GetDuration());
        }

        yield return new WaitForSeconds(0.2f);

        // StopFlowingWater only acts on the server, which is the only peer that runs this
        // coroutine.
        if (flowingWater)
        {
            flowingWater.StopFlowingWater(hideFlowingWaterTime);
        }
    }

    private IEnumerator StartCutscene(PlayerController playerController)
    {
        // A player already in a cutscene is skipped rather than given a second one.
        if (UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerController))
        {
            yield break;
        }

        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, playerController, false);
        // The camera in use before the cutscene is stored so it can be restored at the end.
        CameraFocus previousCamera = playerController.GetCurrentCameraFocus();
        if (waterfallCameraFocus)
        {
            yield return waterfallCameraFocus.SetToCamera(new PlayerController[1] { playerController });
            yield return new WaitForSeconds(showWaterFallCameraFor);
        }

        if (completedCameraFocus)
        {
            yield return completedCameraFocus.SetToCamera(new PlayerController[1] { playerController });
        }

        // Holds the last shot for the water fade time plus 0.5 s.
        yield return new WaitForSeconds(hideFlowingWaterTime + 0.5f);
        // The controller may have been destroyed during the cutscene, so restoring is skipped
        // then.
        if (playerController)
        {
            if (previousCamera)
            {
                playerController.SetOwnerCameraFocus(previousCamera);
            }
            else
            {
                playerController.SetOwnerCameraFocusPlayer();
            }
            UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, playerController);
        }
    }

    private IEnumerator DelayWaterFallAnimation()
    {
        if (waterfallCameraFocus)
        {
            // Waits until the waterfall camera shot has arrived before the sound and the animation
            // change.
            yield return new WaitForSeconds(waterfallCameraFocus.GetDuration());
        }

        if (waterInstance.isValid())
        {
            waterInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            WobblySoundRoomManager.ReleaseInstance(soundRoomData, waterInstance);
            // Clearing the handle keeps OnDestroy from stopping and releasing the same instance
            // again.
            waterInstance.clearHandle();
        }

        // play animations
        if (waterAnimator)
        {
            waterAnimator.SetBool("bHide", true);
        }
    }

    #region RPC

    private void ClientSendData(HawkNetReader reader, HawkRPCInfo info)
    {
        // The payload is read as one size-prefixed block and unpacked into the existing codes
        // array.
        data.Deserialize(reader.ReadBytesAndSize());
    }

    private void ClientShowDisplay(HawkNetReader reader, HawkRPCInfo info)
    {
        // A new show request restarts the sequence from the first display instead of running two
        // sequences at once.
        if (showCodesCoroutine != null)
        {
            StopCoroutine(showCodesCoroutine);
        }
        showCodesCoroutine = StartCoroutine(ShowDisplay_Enumerator());
    }

    private void ClientOnWrong(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(wrongSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoomData, wrongSound, transform.position);
        }
    }

    private void ClientOnCorrect(HawkNetReader reader, HawkRPCInfo info)
    {
        // Completion is accepted only from the host.
        if (!info.sender.IsHost)
        {
            return;
        }

        bIsCompleted = true;

        StartCoroutine(DelayWaterFallAnimation());

        if (showCodesCoroutine != null)
        {
            StopCoroutine(showCodesCoroutine);
        }
        for (int i = 0; i < codeDisplays.Length; ++i)
        {
            if (codeDisplays[i].renderer)
            {
                codeDisplays[i].renderer.enabled = false;
            }
        }

        // Only the server schedules the water fade, because StopFlowingWater does nothing on other
        // peers.
        if (networkObject.IsServer())
        {
            StartCoroutine(HideFlowingWater());
        }

        if (centerRoomTransform)
        {
            // Only players within playerRadius of the room center get the sound and a cutscene; if
            // none are near, both are skipped.
            var playerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(centerRoomTransform.position, playerRadius, true);
            if (playerControllers.Count > 0)
            {
                if (!string.IsNullOrEmpty(allCorrectSound))
                {
                    WobblySoundRoomManager.PlayOneShot(soundRoomData, allCorrectSound, transform.position);
                }

                for (int i = 0; i < playerControllers.Count; ++i)
                {
                    // Each nearby player gets a separate cutscene coroutine.
                    StartCoroutine(StartCutscene(playerControllers[i]));
                }
            }
        }
    }

    #endregion

    /// <summary>
    /// Draws the cutscene radius around the room center in the editor.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        if (centerRoomTransform)
        {
            Gizmos.color = Color.white;
            Gizmos.DrawWireSphere(centerRoomTransform.position, playerRadius);
        }
    }
}
