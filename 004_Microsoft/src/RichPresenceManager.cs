/*
 * Publishes the local player's Steam rich presence. This covers a localized status token, an area
 * name for the exploring status, and the Steam lobby id and member count, which group friends
 * playing together. Status changes follow events: scene loads, arcade lobby updates, and job start
 * and finish calls from other code. Network connect and disconnect set and clear the group keys.
 * OnEnable subscribes only to the managers that exist at that moment, and OnDisable unsubscribes
 * from the same sources. Job status follows only the first local player on the machine that owns
 * the controller.
 */
using HawkNetworking;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using Utils;

[UnitySingleton(UnitySingletonAttribute.Type.StaticAlwaysExists)]
public class RichPresenceManager : UnitySingleton<RichPresenceManager>
{
    /// <summary>
    /// Steam shows the value of this key as the player's status; a value starting with '#' is a
    /// token that Steam looks up in the game's localization.
    /// </summary>
    private const string SteamKey_Status_Display = "steam_display";

    private const string SteamKey_Player_Group = "steam_player_group"; //Pointer to the group id to display in group.
    private const string SteamKey_Player_Group_Size = "steam_player_group_size"; //Current group size.

    /// <summary>
    /// Localization tokens passed as the steam_display value; the text behind each one is not
    /// defined in this code.
    /// </summary>
    private const string Key_Status_MainMenu = "#Status_MainMenu";
    private const string Key_Status_Exploring = "#Status_Exploring";
    private const string Key_Status_PizzaJob = "#Status_PizzaJob";
    private const string Key_Status_BurgerJob = "#Status_BurgerJob";
    private const string Key_Status_FurnitureJob = "#Status_FurnitureJob";
    private const string Key_Status_HospitalJob = "#Status_HospitalJob";
    private const string Key_Status_GarbageJob = "#Status_GarbageJob";
    private const string Key_Status_NewsPaperJob = "#Status_NewsPaperJob";
    private const string Key_Status_PowerPlantJob = "#Status_PowerPlantJob";
    private const string Key_Status_RacingJob = "#Status_RacingJob";
    private const string Key_Status_Farm_Plowing_Job = "#Status_Farm_Plowing_Job";
    private const string Key_Status_Farm_Seeding_Job = "#Status_Farm_Seeding_Job";
    private const string Key_Status_Farm_Harvesting_Job = "#Status_Farm_Harvesting_Job";
    private const string Key_Status_MineJob = "#Status_MineJob";
    private const string Key_Status_JellyJob = "#Status_JellyJob";
    private const string Key_Status_QuizMasterJob = "#Status_QuizMasterJob";
    private const string Key_Status_FireFighterJob = "#Status_FireFighterJob";
    private const string Key_Status_WoodCutterJob = "#Status_WoodCutterJob";
    private const string Key_Status_ScienceMachineJob = "#Status_ScienceMachineJob";
    private const string Key_Status_TreasureJob = "#Status_TreasureJob";
    private const string Key_Status_IceCreamJob = "#Status_IceCreamJob";
    private const string Key_Status_TaxiJob = "#Status_TaxiJob";
    private const string Key_Status_DiscoJob = "#Status_DiscoJob";
    private const string Key_Status_FishingJob = "#Status_FishingJob";
    private const string Key_Status_RecyclingJob = "#Status_RecyclingJob";
    private const string Key_Status_ConstructionJob = "#Status_ConstructionJob";
    private const string Key_Status_DemolitionJob = "#Status_DemolitionJob";
    private const string Key_Status_ArtJob = "#Status_ArtJob";
    private const string Key_Status_WeatherJob = "#Status_WeatherJob";
    private const string Key_Status_ArcadeLobby = "#Status_ArcadeLobby";
    private const string Key_Status_ArcadePlaying = "#Status_ArcadePlaying";

    /// <summary>
    /// Set alongside the exploring status so the localized text for that token can include the
    /// area.
    /// </summary>
    private const string Key_Area_Name = "area_name";

    private void OnEnable()
    {
        // The scene event is static, so it is subscribed even when no network or arcade manager
        // exists yet.
        GameInstance.onSceneLoaded += OnSceneLoaded;

        if (HawkNetworkManager.DefaultInstance)
        {
            HawkNetworkManager.DefaultInstance.onConnect += OnConnectToServer;
            HawkNetworkManager.DefaultInstance.onDisconnect += OnDisconnectFromServer;
        }

        // Only the lobby instance that exists at enable time is subscribed; a lobby created later
        // is not observed until the component is enabled again.
        if (UnitySingleton<ArcadeInstance>.Instance)
        {
            ArcadeLobbyInfoInstance arcadeLobbyInfoInstance = UnitySingleton<ArcadeInstance>.Instance.GetLobbyInstance();
            if (arcadeLobbyInfoInstance)
            {
                arcadeLobbyInfoInstance.onLobbyInfoUpdated += OnLobbyInfoUpdated;
            }
        }
    }

    private void OnDisable()
    {
        GameInstance.onSceneLoaded -= OnSceneLoaded;

        // Checks InstanceExists before touching the managers while unsubscribing.
        if (HawkNetworkManager.InstanceExists)
        {
            HawkNetworkManager.DefaultInstance.onConnect -= OnConnectToServer;
            HawkNetworkManager.DefaultInstance.onDisconnect -= OnDisconnectFromServer;
        }

        if (UnitySingleton<ArcadeInstance>.InstanceExists)
        {
            ArcadeLobbyInfoInstance arcadeLobbyInfoInstance = UnitySingleton<ArcadeInstance>.Instance.GetLobbyInstance();
            if (arcadeLobbyInfoInstance)
            {
                arcadeLobbyInfoInstance.onLobbyInfoUpdated -= OnLobbyInfoUpdated;
            }
        }
    }

    private void OnLobbyInfoUpdated(ArcadeLobbyInfoData infoData)
    {
        // With no arcade mode the status is left as it was.
        if (infoData.arcadeMode == ArcadeMode.None)
        {
            return;
        }

        switch (infoData.arcadeMode)
        {
            case ArcadeMode.Lobby:
                SetStatus_Display(Key_Status_ArcadeLobby);
                break;
            case ArcadeMode.Game:
                SetStatus_Display(Key_Status_ArcadePlaying);
                break;
        }
    }

    private void OnSceneLoaded(LoadScene loadScene)
    {
        // Scenes other than these two leave the current status unchanged.
        switch (loadScene)
        {
            case LoadScene.MainMenu:
                SetStatus_Display(Key_Status_MainMenu);
                break;
            case LoadScene.WobblyIsland:
                SetStatus_ExploringWobblyIsland();
                break;
        }
    }

    public void OnJobStarted(PlayerController playerController, JobMission jobMission)
    {
        // Only local player 0 on the owning machine drives presence, since a machine has one Steam
        // account; split-screen players 1 and up are ignored.
        if (playerController.GetLocalPlayerid() != 0 || !playerController.networkObject.IsOwner())
        {
            return;
        }

        // The checks run in order and the first matching type wins; a mission of a type not listed
        // leaves the previous status in place.
        if (jobMission is PizzaDeliveryJobMission)
        {
            SetStatus_Display(Key_Status_PizzaJob);
        }
        else if (jobMission is FurnitureDeliveryJobMission)
        {
            SetStatus_Display(Key_Status_FurnitureJob);
        }
        else if (jobMission is HospitalDeliveryJobMission)
        {
            SetStatus_Display(Key_Status_HospitalJob);
        }
        else if (jobMission is BurgerJobMission)
        {
            SetStatus_Display(Key_Status_BurgerJob);
        }
        else if (jobMission is GarbageJobMission)
        {
            SetStatus_Display(Key_Status_GarbageJob);
        }
        else if (jobMission is NewsRoundJobMission)
        {
            SetStatus_Display(Key_Status_NewsPaperJob);
        }
        else if (jobMission is PowerPlantJobMission)
        {
            SetStatus_Display(Key_Status_PowerPlantJob);
        }
        else if (jobMission is RaceJobMission)
        {
            SetStatus_Display(Key_Status_RacingJob);
        }
        else if (jobMission is FarmPlowingJobMission)
        {
            SetStatus_Display(Key_Status_Farm_Plowing_Job);
        }
        else if (jobMission is FarmSeedingJobMission)
        {
            SetStatus_Display(Key_Status_Farm_Seeding_Job);
        }
        else if (jobMission is FarmHarvestingJobMission)
        {
            SetStatus_Display(Key_Status_Farm_Harvesting_Job);
        }
        else if (jobMission is MinerJobMission)
        {
            SetStatus_Display(Key_Status_MineJob);
        }
        else if (jobMission is JellyDeliveryJobMission)
        {
            SetStatus_Display(Key_Status_JellyJob);
        }
        else if (jobMission is QuizMasterJobMission)
        {
            SetStatus_Display(Key_Status_QuizMasterJob);
        }
        else if (jobMission is FireFighterJobMission)
        {
            SetStatus_Display(Key_Status_FireFighterJob);
        }
        else if (jobMission is WoodCutterJobMission)
        {
            SetStatus_Display(Key_Status_WoodCutterJob);
        }
        else if (jobMission is ScienceMachineJobMission)
        {
            SetStatus_Display(Key_Status_ScienceMachineJob);
        }
        else if (jobMission is TreasureJobMission)
        {
            SetStatus_Display(Key_Status_TreasureJob);
        }
        else if (jobMission is IceCreamJobMission)
        {
            SetStatus_Display(Key_Status_IceCreamJob);
        }
        else if (jobMission is TaxiJobMission)
        {
            SetStatus_Display(Key_Status_TaxiJob);
        }
        else if (jobMission is DiscoJobMission)
        {
            SetStatus_Display(Key_Status_DiscoJob);
        }
        else if (jobMission is FishingJobMission)
        {
            SetStatus_Display(Key_Status_FishingJob);
        }
        else if (jobMission is ConstructionRecycleResourcesJobMission)
        {
            SetStatus_Display(Key_Status_RecyclingJob);
        }
        else if (jobMission is ConstructionBuildingJobMission)
        {
            SetStatus_Display(Key_Status_ConstructionJob);
        }
        else if (jobMission is ConstructionDestructionJobMission)
        {
            SetStatus_Display(Key_Status_DemolitionJob);
        }
        else if (jobMission is ArtStudioJobMission)
        {
            SetStatus_Display(Key_Status_ArtJob);
        }
        else if (jobMission is WeatherResearchJobMission)
        {
            SetStatus_Display(Key_Status_WeatherJob);
        }
    }

    public void OnJobFinished(PlayerController playerController, JobMission jobMission)
    {
        if (playerController.GetLocalPlayerid() != 0 || !playerController.networkObject.IsOwner())
        {
            return;
        }

        // Any finished job returns to the exploring status, whatever the job was.
        SetStatus_ExploringWobblyIsland();
    }

    private void OnConnectToServer()
    {
        // Group keys apply only to the Steam P2P network manager; other managers leave them unset.
        SteamP2PNetworkManager steamP2PNetworkManager = HawkNetworkManager.DefaultInstance as SteamP2PNetworkManager;
        if (steamP2PNetworkManager)
        {
            // GetLobby can return no lobby, in which case no group keys are set.
            Lobby? nullableLobby = steamP2PNetworkManager.GetLobby();
            if (nullableLobby != null)
            {
                var lobby = (Lobby)nullableLobby;

                // Friends with the same group id are shown together; the size is the member count
                // at the moment of connecting.
                SteamFriends.SetRichPresence(SteamKey_Player_Group, lobby.Id.ToString());
                SteamFriends.SetRichPresence(SteamKey_Player_Group_Size, lobby.MemberCount.ToString());
            }
        }
    }

    private void OnDisconnectFromServer()
    {
        // Passing null removes these keys from the player's rich presence.
        SteamFriends.SetRichPresence(SteamKey_Player_Group, null);
        SteamFriends.SetRichPresence(SteamKey_Player_Group_Size, null);
    }

    public void SetStatus_ExploringWobblyIsland()
    {
        SetStatus_Exploring("Wobbly Island");
    }

    public void SetStatus_None()
    {
        // A null display key removes the status text.
        SetStatus_Display(null);
    }

    public void SetStatus_Display(string key)
    {
        // Skips the call while the Steam client is not initialized, so presence updates outside
        // Steam have no effect.
        if (!SteamClient.IsValid)
        {
            return;
        }

        SteamFriends.SetRichPresence(SteamKey_Status_Display, key);
    }

    public void SetStatus_Exploring(string areaName)
    {
        if (!SteamClient.IsValid)
        {
            return;
        }

        // The area is written before the exploring token, so the status shown with that token
        // already has the new area, such as "Wobbly Island".
        SteamFriends.SetRichPresence(Key_Area_Name, areaName);

        SetStatus_Display(Key_Status_Exploring);
    }
}
