/*
 * Runs a paid weather change at a machine. The local driver of the interact buys a weather through
 * a per-player UI, and Purchase charges that player on their own client before asking the server.
 * The server then plays a camera cutscene across the machine's pipes. In parallel, a second
 * coroutine switches the weather so that it lands near the end of the cutscene. Clients get a
 * start RPC that plays a sound and a finish RPC that may set a first-use mission variable.
 * serverChangeWeatherCoroutine is the only guard against overlapping runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;
using UMod.Asset;
using static WeatherMachine_WeatherSystemData;
using UnityEngine.AddressableAssets;

/// <summary>
/// Each entry names a pipe by a GUID string, which is parsed at cutscene time, and the camera the
/// driver looks through during that entry's step.
/// </summary>
[Serializable]
public class WeatherMachineCutsceneData
{
    public string pipeGuidStr;
    public CameraFocus cameraFocus;
}

public class WeatherMachine : HawkNetworkBehaviour
{
    private byte RPC_SERVER_PURCHASE_WEATHER;
    private byte RPC_CLIENT_ACTIVATED;
    private byte RPC_CLIENT_ACTIVATED_FINISHED;
    [SerializeField]
    [FMODUnity.EventRef]
    private string activatedSound = "event:/Objects/WeatherStation/Objects_Weather_WeatherMachine_WeatherChange";
    [SerializeField]
    private ActionEnterExitInteract actionInteract;
    [SerializeField]
    private AssetReference weatherUIPrefab;
    /// <summary>
    /// Holds each local player who is inside the interact. The value stays null while the
    /// addressable prefab is still loading, and the key's presence is what marks the player as
    /// still inside.
    /// </summary>
    private Dictionary<PlayerController, UIWeatherMachine> uiInstances = new Dictionary<PlayerController, UIWeatherMachine>();
    [SerializeField]
    private WeatherMachineCutsceneData[] cutsceneDatas;
    [SerializeField]
    private CameraFocus lastCutsceneCamera;
    [SerializeField]
    private SoundRoomData soundRoom;
    [SerializeField]
    private MissionCommonComponentRequirement allowedToUseRequirement;
    [SerializeField]
    private MissionCommonComponentRequirement freeGoRequirment;
    [SerializeField]
    private MissionCommonVarSetter firstUseVarSet;
    //Assume 3 seconds, if you change a cutscene, recalculate this, too
    private float PerPipeSeconds = 3;
    /// <summary>
    /// Non-null while a cutscene runs on the server. ServerPurchaseWeather turns down requests
    /// until the cutscene's final step sets it back to null.
    /// </summary>
    private Coroutine serverChangeWeatherCoroutine;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_SERVER_PURCHASE_WEATHER = networkObject.RegisterRPC(ServerPurchaseWeather);
        RPC_CLIENT_ACTIVATED = networkObject.RegisterRPC(ClientActivated, (RPCValidateMask)1);
        RPC_CLIENT_ACTIVATED_FINISHED = networkObject.RegisterRPC(ClientActivatedFinished, (RPCValidateMask)1);
    }
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        actionInteract.onPlayerEntered += OnPlayerEntered;
        actionInteract.onPlayerExited += OnPlayerExited;
        actionInteract.isAllowedToInteract.AddCallback(IsAllowedToInteract);
    }

    /// <summary>
    /// Only the local player who is the interact's current driver can buy. Money is taken unless
    /// the free-go requirement is met or the weather costs 0.
    /// </summary>
    public void Purchase(PlayerController playerController, WeatherMachine_WeatherSystemData systemData)
    {
        if (actionInteract && actionInteract.GetDriverController() == playerController && playerController.IsLocal())
        {
            PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
            if (playerControllerEmployment)
            {
                if (!IsAllowedFreeGo() && systemData.cost != 0) //0 cost means a free weather that wont remove money and dont deduct money
                {
                    playerControllerEmployment.UpdateMoney(-systemData.cost);
                }

                // The buyer's network id is written before the weather index, the same order in
                // which ServerPurchaseWeather reads them.
                networkObject.SendRPC(RPC_SERVER_PURCHASE_WEATHER, RPCRecievers.Server, playerController.networkObject.GetNetworkID(), systemData.weatherIndex);
            }
        }
    }

    private void OnPlayerEntered(PlayerController playerController)
    {
        if (playerController && playerController.IsLocal())
        {
            // A null placeholder goes in before the asynchronous load so the callback can tell
            // whether the player is still inside. Dictionary.Add throws if this controller is
            // already a key, so every enter must be paired with an exit.
            uiInstances.Add(playerController, null);

            PlayerControllerUI playerControllerUI = playerController.GetPlayerControllerUI();
            if (playerControllerUI)
            {
                playerControllerUI.CreateUIOnGameplayCanvas(weatherUIPrefab, (UIElement x) =>
                {
                    if (x)
                    {
                        UIWeatherMachine uiComponent = x as UIWeatherMachine;
                        // If the player left while the prefab was loading, the key is gone, and
                        // the new UI is destroyed and released instead of shown.
                        if (uiInstances.ContainsKey(playerController) && playerController && uiComponent)
                        {
                            uiInstances[playerController] = uiComponent;
                            uiComponent.Set(this, actionInteract);
                            uiComponent.Show();
                        }
                        else
                        {
                            AddressablesHelper.DestroyRelease(x.gameObject);
                        }
                    }
                });
            }
        }
    }

    private void OnPlayerExited(PlayerController playerController)
    {
        if (playerController && playerController.IsLocal())
        {
            // The entry is removed even while its UI is still null, so a load that finishes later
            // discards its instance.
            if (uiInstances.TryGetValue(playerController, out UIWeatherMachine uiComponent))
            {
                if (uiComponent)
                {
                    uiComponent.Hide();
                    AddressablesHelper.DestroyRelease(uiComponent.gameObject);
                }

                uiInstances.Remove(playerController);
            }
        }
    }
    /// <summary>
    /// Null and remote controllers always pass. For the local player, the result is the
    /// allowed-to-use requirement, or true when none is assigned.
    /// </summary>
    private bool IsAllowedToInteract(PlayerController controller)
    {
        if(!controller || !controller.IsLocal())
        {
            return true;
        }

        if(allowedToUseRequirement != null)
        {
            return allowedToUseRequirement.IsRequirementsMet();
        }

        return true;
    }
    /// <summary>
    /// maxSeconds is the length of the per-pipe camera steps. The wait subtracts the weather's
    /// transition time, then one more second for rain, or adds one second otherwise. Example with 4
    /// entries and a 5 second transition: maxSeconds is 12, so rain waits 6 and finishes at 11, and
    /// clear weather waits 8 and finishes at 13. The cutscene itself lasts 12 plus a final 3 second
    /// step. Without a WeatherSystem or weather data, the defaults of a 1 second transition and no
    /// rain are used.
    /// </summary>
    private IEnumerator ServerChangeWeather(byte weatherIndex)
    {
        float maxSeconds = cutsceneDatas.Length * PerPipeSeconds;
        float changeTime = 1;
        bool isRain = false;

        WeatherSystem weatherSystem = UnitySingleton<WeatherSystem>.Instance;
        if (weatherSystem)
        {
            WeatherData weatherData = weatherSystem.GetWeatherDataByIndex(weatherIndex);
            if (weatherData != null)
            {
                changeTime = weatherData.data.transitionTime;
                isRain = weatherData.data.rainState != WeatherIntensity.None;
            }
        }

        if (isRain)
        {
            yield return new WaitForSeconds(maxSeconds - changeTime - 1);
        }
        else
        {
            yield return new WaitForSeconds(maxSeconds - changeTime + 1);
        }

        if (weatherSystem)
        {
            // The switch is made by a WeatherMachine_WeatherSystem on the singleton's object.
            // Without one, only an error is logged and the cutscene carries on.
            WeatherMachine_WeatherSystem weatherSystemComp = weatherSystem.GetComponent<WeatherMachine_WeatherSystem>();
            if (weatherSystemComp != null)
            {
                weatherSystemComp.ServerPickWeather(weatherIndex);
            }
            else
            {
                Debug.LogError("Can't change weather because there is no " + typeof(WeatherMachine_WeatherSystem) + " on " + weatherSystem.name);
            }
        }
    }

    /// <summary>
    /// The network id is read up front so the finish RPC can still carry it, even though the later
    /// null checks allow for the controller being gone by then.
    /// </summary>
    private IEnumerator ServerChangeWeatherCutscene(PlayerController playerController, byte weatherIndex)
    {
        uint controllerNetworkid = playerController.networkObject.GetNetworkID();
        playerController.SetAllowedToRespawn(this, false);
        networkObject.SendRPC(RPC_CLIENT_ACTIVATED, RPCRecievers.All);

        if (actionInteract)
        {
            actionInteract.SetLocked(true);
        }

        StartCoroutine(ServerChangeWeather(weatherIndex));


        //Lets start going through the animations puposefully small delay, we want time to do this

        WaitForSeconds wait = new WaitForSeconds(PerPipeSeconds);


        //Play the pipes animation
        for (int i = 0; i < cutsceneDatas.Length; i++)
        {
            // Entries with an unparsable GUID, or with no WeatherMachinePipe, are skipped. All
            // pipes start together, before the camera steps begin.
            if (Guid.TryParse(cutsceneDatas[i].pipeGuidStr, out Guid pipeGuid) == true)
            {
                GUIDComponent component = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(pipeGuid);
                if (component)
                {
                    WeatherMachinePipe pipe = component.GetComponent<WeatherMachinePipe>();
                    if (pipe)
                    {
                        pipe.ServerPlayAnimation();
                    }
                }
            }
        }

        //Show the cutscenes to see the weather change
        for (int i = 0; i < cutsceneDatas.Length; i++)
        {
            // Each entry holds the driver's camera for PerPipeSeconds, giving the same total that
            // ServerChangeWeather times against.
            WeatherMachineCutsceneData cutsceneData = cutsceneDatas[i];
            if (playerController)
            {
                playerController.SetOwnerCameraFocus(cutsceneData.cameraFocus);
            }
            yield return wait;
        }

        if (lastCutsceneCamera && playerController)
        {
            playerController.SetOwnerCameraFocus(lastCutsceneCamera);
        }

        yield return wait;
        if (playerController)
        {
            playerController.SetOwnerCameraFocusPlayer();
            playerController.SetAllowedToRespawn(this, true);
        }

        if (actionInteract)
        {
            actionInteract.SetLocked(false);
            actionInteract.EvacuateAll(false);
        }

        //slight delay for the sign UI to reset
        yield return new WaitForSeconds(0.7f);
        networkObject.SendRPC(RPC_CLIENT_ACTIVATED_FINISHED, RPCRecievers.All, controllerNetworkid);

        serverChangeWeatherCoroutine = null;
    }

    private void ClientActivatedFinished(HawkNetReader reader, HawkRPCInfo info)
    {
        GameInstance instance = UnitySingleton<GameInstance>.Instance;
        uint playerID = reader.ReadUInt32();

        PlayerController playerController = instance.GetPlayerControllerByNetworkID(playerID);
        if (playerController && playerController.IsLocal() && freeGoRequirment.IsRequirementsMet())
        {
            firstUseVarSet.Apply(true);
        }
    }

    /// <summary>
    /// Requests from anyone other than the current driver, or made while a cutscene runs, are
    /// dropped. The weather index is read only when the request is accepted.
    /// </summary>
    private void ServerPurchaseWeather(HawkNetReader reader, HawkRPCInfo info)
    {
        GameInstance instance = UnitySingleton<GameInstance>.Instance;
        uint playerID = reader.ReadUInt32();

        PlayerController playerController = instance.GetPlayerControllerByNetworkID(playerID);
        if (playerController && actionInteract.GetDriverController() == playerController && serverChangeWeatherCoroutine == null)
        {
            serverChangeWeatherCoroutine = StartCoroutine(ServerChangeWeatherCutscene(playerController, reader.ReadByte()));
        }
    }

    private void ClientActivated(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(activatedSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, activatedSound, this.transform.position);
        }
    }

    /// <summary>
    /// When this returns true, Purchase takes no money.
    /// </summary>
    public bool IsAllowedFreeGo()
    {
        if(freeGoRequirment.IsRequirementsMet())
        {
            return true;
        }

        return false;
    }
}
