using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

/// <summary>
/// The island's tutorial (WorldMissionWobblyIslandTutorial) and what it brings, in their plainest
/// working form: the job giver's dispensor with its jelly delivery job, the vehicle with its boot's
/// button and the ATM it spawns, the jelly hat and its reward, and its dialog's and objectives' texts.
/// </summary>
public static partial class Program
{
    /// <summary>The id of the island's intro, which plays its cutscene on a new world, before the tutorial's characters spawn.</summary>
    public static readonly string IntroMissionId = IdOf("WobblyIsland/Missions/Intro").ToString();

    /// <summary>The id of the job giver's dispensor on the island, whose job the tutorial gives first.</summary>
    public static readonly string JobGiverDispensorId = IdOf("WobblyIsland/JobGiver").ToString();

    /// <summary>The lines of the tutorial's dialog: one for each step of its pipeline, in order.</summary>
    public const int TutorialDialogLines = 48;

    /// <summary>Where the job giver (the jelly man) stands, by the players' start, and where the house's wardrobe stands.</summary>
    private static readonly Vector3 JobGiverPosition = new Vector3(10f, 0f, 3f), HouseWardrobePosition = new Vector3(-3f, 0f, 6f);

    /// <summary>
    /// The tutorial's places: the jelly's spawn point, the delivery point, where the vehicle and the
    /// ATM spawn, the vehicle's boot button (on the vehicle), the mall's entrance and the house for sale.
    /// </summary>
    private static readonly Vector3 JellyPosition = new Vector3(20f, 0f, 3f), DeliveryPointPosition = new Vector3(120f, 0f, 40f), VehiclePosition = new Vector3(15f, 0f, 8f),
        ATMPosition = new Vector3(5f, 0f, 12f), BootButtonPosition = new Vector3(0f, 1f, -2f), MallPosition = new Vector3(30f, 0f, 3f), HouseForSalePosition = new Vector3(-20f, 0f, 15f);

    private static JellyDeliveryJobMission jellyJob;
    private static PlayerVehicle tutorialVehicle;
    private static GameObject tutorialATM;
    private static ClothingPiece jellyHat;
    private static RewardClothesData jellyReward;

    /// <summary>
    /// The tutorial's prefabs and data: the jelly (a delivery item) and its delivery job (its item's
    /// spawn point and the endpoint it is delivered at), the vehicle (a road vehicle with the
    /// button that opens its boot), the ATM (a bank taking money bags), the jelly hat's reward
    /// (listed in the rewards), and the texts of its dialog, objectives and controls.
    /// </summary>
    private static void TutorialPrefabs()
    {
        GameObject jelly = NetworkPrefab(gameNetworkPrefabs, "Game/Prefabs/Job/Jelly/Jelly.prefab", typeof(DynamicObject), typeof(Rigidbody), typeof(BoxCollider));
        JobDeliveryItemData item = ScriptableObject.CreateInstance<JobDeliveryItemData>();
        SetField(item, "deliveryItemAssetReferencePrefab", new AssetReference(jelly.GetComponent<HawkNetworkBehaviour>().GetAssetIdRaw()));
        SetField(item, "deliveryItemSpriteReference", new AssetReferenceT<Sprite>(BlankSprite("Game/Sprites/Jelly")));
        // The job's objective (with its icon, a blank placeholder), which JobMission's Reset gives every job.
        GameObject job = NetworkPrefab(gameNetworkPrefabs, "Game/Prefabs/Job/JellyDeliveryJobMission.prefab", typeof(JellyDeliveryJobMission), typeof(JobMissionObjective));
        SetField(job.GetComponent<JobMissionObjective>(), "jobIcon", BlankSprite());
        jellyJob = job.GetComponent<JellyDeliveryJobMission>();
        SetField(jellyJob, "deliveryItemsData", new[] { item });
        GameObject itemPoint = Part(job, "JellySpawn");
        itemPoint.transform.position = JellyPosition;
        SetField(jellyJob, "deliveryItemSpawnPoints", new[] { itemPoint.transform });
        GameObject endpoint = Part(job, "Endpoint", typeof(BoxCollider), typeof(DeliveryEndpointTrigger));
        endpoint.GetComponent<BoxCollider>().isTrigger = true;
        endpoint.transform.position = DeliveryPointPosition;
        SetField(jellyJob, "deliveryEndpointTrigger", endpoint.GetComponent<DeliveryEndpointTrigger>());
        SetField(jellyJob, "deliveryEndpointIconSprite", BlankSprite());

        GameObject vehicle = RoadVehicle(NetworkPrefab(gameNetworkPrefabs, "Game/Prefabs/Vehicles/TutorialVan.prefab", typeof(PlayerVehicleRoad), typeof(PlayerVehicleRoadMovement), typeof(PlayerVehicleRoadInput), typeof(HawkTransformSync), typeof(ActionEnterExitInteract), typeof(BoxCollider)));
        // The boot's button, pressed by a hand grabbing it.
        GameObject button = Part(vehicle, "BootButton", typeof(BoxCollider), typeof(GrabInteract), typeof(TouchInteractButton));
        button.transform.localPosition = BootButtonPosition;
        tutorialVehicle = vehicle.GetComponent<PlayerVehicle>();

        tutorialATM = NetworkPrefab(gameNetworkPrefabs, "Game/Prefabs/Bank/ATM.prefab", typeof(Bank));
        GameObject deposit = Part(tutorialATM, "Deposit", typeof(BoxCollider), typeof(ColliderTriggerEvent));
        deposit.GetComponent<BoxCollider>().isTrigger = true;
        SetField(tutorialATM.GetComponent<Bank>(), "moneyDepositEvent", deposit.GetComponent<ColliderTriggerEvent>());
        SetField(tutorialATM.GetComponent<Bank>(), "acceptedMoneyTypes", MoneyType.MoneyBag);

        // The jelly hat's reward, which the rewards' list registers (by its id) when the content loads.
        jellyReward = ScriptableObject.CreateInstance<RewardClothesData>();
        jellyReward.name = "RewardJellyHat";
        SetField(jellyReward, "assetid", IdOf("Reward/JellyHat").ToString());
        SetField(jellyReward, "clothingPieces", new[] { jellyHat });
        SetField(jellyReward, "textLoc", new LocalizedString("Gameplay", "UI_Tutorial_JellyHat"));
        SetField(Addressables.LoadAssetAsync<RewardScriptableObject>("Game/ScriptableObject/Data/AllRewards.asset").WaitForCompletion(), "rewardDatas", new RewardData[] { jellyReward });

        // The texts: a plain line for each step of the dialog, the objectives, and the controls the tutorial shows.
        StringTable table = LocalizationSettings.StringDatabase.GetTable("Gameplay", LocalizationSettings.AvailableLocales.Locales[0]);
        for (int i = 0; i < TutorialDialogLines; i++)
        {
            table.AddEntry("UI_Tutorial_Dialog_" + i, "Tutorial, " + (i + 1) + " of " + TutorialDialogLines + ".");
        }
        foreach ((string key, string text) in new[] { ("UI_Tutorial_GoOutside", "Go outside"), ("UI_Tutorial_GoToWardrobeChangeHatToJelly", "Put on the jelly hat at the wardrobe"),
            ("UI_Tutorial_PutMoneyInATM", "Put the money in the ATM"), ("UI_Tutorial_TalkToTheJellyMan", "Talk to the jelly man"), ("UI_Tutorial_WalkAround", "Walk around"),
            ("UI_Tutorial_LookAround", "Look around"), ("UI_Tutorial_Jump", "Jump"), ("UI_Tutorial_JellyHat", "Jelly hat unlocked"),
            ("UI_Mission_Controls_Player_GetUp", "Get up"), ("UI_Mission_Controls_Player_Look", "Look"), ("UI_Mission_Controls_Player_MoveForward", "Forward"),
            ("UI_Mission_Controls_Player_MoveBackward", "Backward"), ("UI_Mission_Controls_Player_MoveLeft", "Left"), ("UI_Mission_Controls_Player_MoveRight", "Right"),
            ("UI_Mission_Controls_Player_Jump", "Jump"), ("UI_Mission_Controls_Player_Ragdoll", "Ragdoll"), ("UI_Mission_Controls_Player_LeftHandGrab", "Grab with the left hand"),
            ("UI_Mission_Controls_Player_RightHandGrab", "Grab with the right hand"), ("UI_Mission_Controls_Vehicle_Forward", "Forward"), ("UI_Mission_Controls_Vehicle_Backward", "Backward"),
            ("UI_Mission_Controls_Vehicle_SteerLeft", "Steer left"), ("UI_Mission_Controls_Vehicle_SteerRight", "Steer right"), ("UI_Mission_Controls_Vehicle_HandBrake", "Handbrake"),
            ("UI_Mission_Controls_Vehicle_Horn", "Horn"), ("UI_Mission_Controls_Vehicle_ExitVehicle", "Get out") })
        {
            table.AddEntry(key, text);
        }
    }

    /// <summary>A blank sprite, where a picture would be, found by the address it is registered under.</summary>
    private static string BlankSprite(string address)
    {
        string id = IdOf(address).ToString();
        Addressables.Register(id, BlankSprite());
        return id;
    }

    /// <summary>A blank sprite, where a picture would be.</summary>
    private static Sprite BlankSprite() => Sprite.Create(new Texture2D(2, 2), new Rect(0f, 0f, 2f, 2f), Vector2.zero);

    /// <summary>A minimap icon of the category, with a blank sprite where its picture would be.</summary>
    private static MinimapIcon BlankIcon(MinimapIcon icon, MinimapCategory category)
    {
        SetField(icon, "iconSprite", BlankSprite());
        SetField(icon, "minimapCategory", category);
        return icon;
    }

    /// <summary>
    /// The job giver by the players' start: the dispensor the tutorial's first job comes from,
    /// dispensing the jelly delivery, and the jelly man, whom a player talks to for its job.
    /// </summary>
    private static void JobGiver(List<GameObject> roots)
    {
        GameObject giver = SceneRoot("JobGiver", roots);
        giver.transform.position = JobGiverPosition;
        giver.AddComponent<GenericJobDispensor>().GetComponent<GUIDComponent>().SetGUID(JobGiverDispensorId);
        SetField(giver.GetComponent<GenericJobDispensor>(), "jobMissionPrefabs", new JobMission[] { jellyJob });
        BlankIcon(giver.AddComponent<MinimapIcon>(), MinimapCategory.Jobs);
        GameObject jellyMan = Part(giver, "JellyMan", typeof(CapsuleCollider), typeof(JobDispensorActionInteract));
        SetField(jellyMan.GetComponent<JobDispensorActionInteract>(), "jobDispensorGUID", JobGiverDispensorId);
    }

    /// <summary>The wardrobe in the players' house, a network object of the scene: its seat and the camera that looks at the player in it.</summary>
    private static void HouseWardrobe(List<GameObject> roots)
    {
        GameObject wardrobe = SceneRoot("HouseWardrobe", roots);
        wardrobe.transform.position = HouseWardrobePosition;
        wardrobe.AddComponent<BoxCollider>();
        wardrobe.AddComponent<Wardrobe>();
        CameraFocusLookAt focus = Part(wardrobe, "CameraFocus", typeof(CameraFocusLookAt)).GetComponent<CameraFocusLookAt>();
        focus.transform.localPosition = new Vector3(0f, 1f, 2f);
        focus.transform.LookAt(wardrobe.transform.position + Vector3.up);
        SetField(Seat(wardrobe.AddComponent<ActionEnterExitInteract>()), "cameraFocus", focus);
    }

    /// <summary>
    /// The island's tutorial, under the game instance's tutorial id: its dialog (a line for each
    /// step of its pipeline), its objectives, the job giver's dispensor and its delivery job, the
    /// cameras it looks through, the triggers and points it waits at, its force fields, the
    /// minimap icons it points out, the vehicle and ATM it spawns, the jelly hat and its reward.
    /// </summary>
    private static WorldMission TutorialMission()
    {
        GameObject prefab = EngineLoop.NewPrefab("WorldMissionWobblyIslandTutorial", typeof(WorldMissionWobblyIslandTutorial));
        prefab.GetComponent<GUIDComponent>().SetGUID(TutorialMissionId);
        WorldMissionWobblyIslandTutorial tutorial = prefab.GetComponent<WorldMissionWobblyIslandTutorial>();
        SetField(tutorial, "tutorialJobDispensorGuid", JobGiverDispensorId);
        SetField(tutorial, "jobMissionPrefab", jellyJob);
        SetField(tutorial, "vehiclePrefab", tutorialVehicle);
        SetField(tutorial, "atmPrefab", tutorialATM);
        SetField(tutorial, "jellyHat", jellyHat);
        SetField(tutorial, "jellyReward", jellyReward);
        SetField(tutorial, "jellyObjectiveSprite", Addressables.LoadAssetAsync<Sprite>(BlankSprite("Game/Sprites/JellyObjective")).WaitForCompletion());

        foreach (string camera in new[] { "jellyManCamera", "arrowCamera", "vehicleCamera", "vehicleButtonCamera", "deliverPointCamera", "wardrobeCamera", "atmCamera", "forSaleHouseCamera", "jellyCamera" })
        {
            Slot<CameraFocusLookAt>(tutorial, camera);
        }
        // The cameras on the jelly man, the jelly, the vehicle, the delivery point, the house's wardrobe, the ATM and the
        // house for sale, each looking at its front from a few steps away, and on the vehicle's boot button, from behind.
        foreach ((string camera, Vector3 target) in new[] { ("jellyManCamera", JobGiverPosition), ("jellyCamera", JellyPosition), ("vehicleCamera", VehiclePosition),
            ("deliverPointCamera", DeliveryPointPosition), ("wardrobeCamera", HouseWardrobePosition), ("atmCamera", ATMPosition), ("forSaleHouseCamera", HouseForSalePosition) })
        {
            prefab.transform.Find(camera).position = target + new Vector3(0f, 2f, 4f);
            prefab.transform.Find(camera).LookAt(target);
        }
        prefab.transform.Find("vehicleButtonCamera").position = VehiclePosition + BootButtonPosition + new Vector3(0f, 1f, -3f);
        prefab.transform.Find("vehicleButtonCamera").LookAt(VehiclePosition + BootButtonPosition);
        foreach ((string field, Vector3 position) in new[] { ("vehicleSpawnPoint", VehiclePosition), ("atmSpawnPoint", ATMPosition) })
        {
            SetField(tutorial, field, Part(prefab, field).transform);
            prefab.transform.Find(field).position = position;
        }
        // The vehicle's boot where it spawns, the house's door and the mall's entrance.
        foreach ((string field, Vector3 position) in new[] { ("vehicleBootTrigger", VehiclePosition + BootButtonPosition), ("outSideTrigger", new Vector3(0f, 0f, 20f)), ("insideMallTrigger", MallPosition) })
        {
            GameObject trigger = Part(prefab, field, typeof(BoxCollider), typeof(ColliderTriggerEvent));
            trigger.GetComponent<BoxCollider>().isTrigger = true;
            trigger.transform.position = position;
            SetField(tutorial, field, trigger.GetComponent<ColliderTriggerEvent>());
        }
        SetField(tutorial, "forceField_Start", Part(prefab, "ForceField_Start", typeof(BoxCollider)));
        SetField(tutorial, "forceField_Job", Part(prefab, "ForceField_Job", typeof(BoxCollider)));
        // The chunk of the job giver, kept loaded while the camera looks at the delivery point.
        Slot<WorldKeepChunkLoadedLock>(tutorial, "jellyManChunk").transform.position = JobGiverPosition;
        // The minimap icons it shows: the bank at the ATM, the house for sale, the wardrobe and the shop in the mall.
        foreach ((string icon, Vector3 position) in new[] { ("bankMinimapIcon", ATMPosition), ("houseForSaleMinimapIcon", HouseForSalePosition), ("wardrobeMinimapIcon", HouseWardrobePosition) })
        {
            BlankIcon(Slot<MinimapIcon>(tutorial, icon), MinimapCategory.Gameplay).transform.position = position;
        }
        MinimapIcon shop = BlankIcon(Part(prefab, "ShopMinimapIcon", typeof(MinimapIcon)).GetComponent<MinimapIcon>(), MinimapCategory.Shop);
        shop.transform.position = MallPosition;
        SetField(tutorial, "shopMinimapIcons", new[] { shop });

        var dialog = new MissionDialogData[TutorialDialogLines];
        for (int i = 0; i < dialog.Length; i++)
        {
            dialog[i].textLocalized = new LocalizedString("Gameplay", "UI_Tutorial_Dialog_" + i);
        }
        SetField(tutorial, "tutorialDialogData", dialog);
        foreach ((string field, string key) in new[] { ("goOutsideText", "GoOutside"), ("goToWardrobeChangeHatToJellyText", "GoToWardrobeChangeHatToJelly"), ("putMoneyInATMText", "PutMoneyInATM"),
            ("talktotheJellyManText", "TalkToTheJellyMan"), ("walkAroundText", "WalkAround"), ("lookAroundText", "LookAround"), ("jumpText", "Jump") })
        {
            SetField(tutorial, field, new LocalizedString("Gameplay", "UI_Tutorial_" + key));
        }
        return tutorial;
    }
}
