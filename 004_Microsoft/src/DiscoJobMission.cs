/*
 * ServerJobStarted(playerController) gives each joining player a free floor, a FloorDance record,
 * the floor's spawn point and its camera. ServerJobStarted() then starts ServerDanceBeats, which
 * lights a random tile on each floor per beat and scores the beat after secondsPerBeat. Dance
 * presses are read in UpdateLocalDancers on host and clients alike. Clients forward them by RPC,
 * and the server judges them through ServerDance, GetPressedState and ServerScore.
 * ServerSendDiscoUpdate delivers each floor's packet and progress to the owner of its player,
 * where OnClientDiscoUpdate updates successValues, the UIDiscoJob and the objective. After
 * beatsPerDance beats the job completes, and ServerJobFinished frees each floor and pays what was
 * earnt.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using Rewired;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

/// <summary>
/// Disco job: each player dances on a dance floor of their own, seen through the floor's camera.
/// On every beat one tile of each floor lights up and the player dances (the dance button) on it:
/// a dance within perfectSeconds of the tile lighting up is Perfect, later in the beat Good; a
/// dance off the lit tile is TooEarly, a wrong move, and so is a beat without a dance. Each
/// player's success value goes up with good moves and down with wrong ones and is sent to them
/// (DiscoUpdatePacket) with their progress for their UIDiscoJob. Each player earns their own good
/// moves, paid when the job finishes.
/// </summary>
public class DiscoJobMission : JobMission
{
    /// <summary>
    /// The dance button is the Rewired action with this name, read for each local player in
    /// UpdateLocalDancers.
    /// </summary>
    private const string Rewired_DanceAction = "Jump";

    private const float StartSuccessValue = 0.5f;
    /// <summary>
    /// Meters at or above this value are shown as doing well, so a player starting at
    /// StartSuccessValue starts out doing well.
    /// </summary>
    private const float DoingWellSuccessValue = 0.5f;

    [SerializeField]
    private DiscoDanceFloorPlayer[] danceFloors = new DiscoDanceFloorPlayer[0];

    [SerializeField]
    private float secondsPerBeat = 1.5f;

    [SerializeField]
    private int beatsPerDance = 30;

    /// <summary>
    /// Measured from the tile lighting up: with 1.5 s beats and 0.5 s here, a dance 0.3 s in is
    /// Perfect and one 1.2 s in is Good.
    /// </summary>
    [SerializeField]
    private float perfectSeconds = 0.5f;

    [SerializeField]
    private int moneyPerPerfect = 2;

    [SerializeField]
    private int moneyPerGood = 1;

    [SerializeField]
    private float successPerPerfect = 0.1f;

    [SerializeField]
    private float successPerGood = 0.05f;

    [SerializeField]
    private float successPerWrongMove = 0.1f;

    [SerializeField]
    private AssetReference discoUIPrefab;

    [SerializeField]
    private LocalizedString objectiveString;

    private byte RPC_SERVER_DANCE;
    private byte RPC_CLIENT_DISCO_UPDATE;

    /// <summary>
    /// Server: the dance of the player on one floor in the current beat.
    /// </summary>
    private class FloorDance
    {
        public readonly DiscoJobInformation information = new DiscoJobInformation();
        public DiscoUpdatePacket packet = new DiscoUpdatePacket { successValue = StartSuccessValue };
        /// <summary>
        /// Time.time when this beat's tile lit up, the start point for perfectSeconds.
        /// </summary>
        public float litTime;
        /// <summary>
        /// Set by the first dance of the beat, so later presses in the same beat are ignored; the
        /// end of the beat reads it to find beats without a dance.
        /// </summary>
        public bool bDanced;
    }

    /// <summary>
    /// An entry is added together with the floor's controllerInUse and removed together with it in
    /// ServerJobFinished, which is why floors found by GetDanceFloor are indexed directly.
    /// </summary>
    private readonly Dictionary<DiscoDanceFloorPlayer, FloorDance> floorDances = new Dictionary<DiscoDanceFloorPlayer, FloorDance>();
    private Coroutine serverDanceCoroutine;

    // Client: the local players' meters.
    private readonly Dictionary<PlayerController, UIDiscoJob> discoUIs = new Dictionary<PlayerController, UIDiscoJob>();
    /// <summary>
    /// Last success value received for each local player; it seeds a UI that loads after updates
    /// have arrived and lets OnClientDiscoUpdate spot a drop.
    /// </summary>
    private readonly Dictionary<PlayerController, float> successValues = new Dictionary<PlayerController, float>();

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // Clients send their dance to the server, as the quit request is sent.
        RPC_SERVER_DANCE = networkObject.RegisterRPC(ServerRequestDance);
        RPC_CLIENT_DISCO_UPDATE = networkObject.RegisterRPC(ClientDiscoUpdate, RPCValidateMask.Owner);
    }

    public override void ServerJobStarted(PlayerController playerController)
    {
        base.ServerJobStarted(playerController);

        DiscoDanceFloorPlayer danceFloor = GetFreeDanceFloor();
        // With every floor taken, nothing here is set up for the player and they get no beats.
        if (danceFloor != null && playerController)
        {
            danceFloor.controllerInUse = playerController;
            floorDances[danceFloor] = new FloorDance();

            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if (playerCharacter && danceFloor.spawnPoint)
            {
                Transform spawnTransform = danceFloor.spawnPoint.GetSpawnTransform();
                playerCharacter.SetPlayerPositionAndRotation(spawnTransform.position, spawnTransform.rotation);
            }

            CameraFocus floorCamera = GetFloorCamera(danceFloor);
            if (floorCamera)
            {
                playerController.SetOwnerCameraFocus(floorCamera);
            }

            // Sends the starting meter and zero progress at once, before the first beat.
            ServerSendDiscoUpdate(danceFloor);
        }
    }

    public override void ServerJobStarted()
    {
        base.ServerJobStarted();

        // The beats start once every player on the job has a floor.
        if (serverDanceCoroutine == null && floorDances.Count > 0)
        {
            serverDanceCoroutine = StartCoroutine(ServerDanceBeats());
        }
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        base.ServerJobFinished(playerController);

        DiscoDanceFloorPlayer danceFloor = GetDanceFloor(playerController);
        // Players who never got a floor have nothing to free or pay.
        if (danceFloor == null)
        {
            return;
        }

        FloorDance dance = floorDances[danceFloor];
        floorDances.Remove(danceFloor);
        danceFloor.controllerInUse = null;
        if (danceFloor.grid)
        {
            // The floor is already out of floorDances, so the beats no longer relight it.
            danceFloor.grid.SetLitTile(-1);
        }

        if (GetFloorCamera(danceFloor))
        {
            // The view returns to the player only when the floor has a camera, which is when
            // ServerJobStarted moved the view there.
            playerController.SetOwnerCameraFocusPlayer();
        }

        if (dance.information.earnt > 0)
        {
            // Pay is the sum of the beat scores: for example, 10 Perfect and 5 Good dances at 2
            // and 1 give 25.
            UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, dance.information.earnt);
        }
    }

    protected override void ServerUpdate()
    {
        base.ServerUpdate();

        // The host reads its own local players' presses here; clients do the same in ClientUpdate.
        UpdateLocalDancers();
    }

    protected override void ClientUpdate()
    {
        base.ClientUpdate();

        UpdateLocalDancers();
    }

    protected override void OnClientJobStarted(PlayerController playerController, ulong jobStartedTimeStep)
    {
        base.OnClientJobStarted(playerController, jobStartedTimeStep);

        // Only players on this peer get a meter, and only when the UI asset reference is usable.
        if (!localControllersOnJob.Contains(playerController) || discoUIPrefab == null || !discoUIPrefab.RuntimeKeyIsValid())
        {
            return;
        }

        PlayerControllerUI playerControllerUI = playerController.GetPlayerControllerUI();
        if (playerControllerUI)
        {
            // The UI loads asynchronously, so the callback rechecks that the player is still on
            // the job and has no meter yet. Otherwise the new UI is released at once.
            playerControllerUI.CreateUIOnGameplayCanvas(discoUIPrefab, ui =>
            {
                UIDiscoJob discoUI = ui as UIDiscoJob;
                if (discoUI && localControllersOnJob.Contains(playerController) && !discoUIs.ContainsKey(playerController))
                {
                    discoUIs.Add(playerController, discoUI);
                    float successValue;
                    // An update received before the UI loaded sets its starting value.
                    discoUI.SetDiscoSuccessValue(successValues.TryGetValue(playerController, out successValue) ? successValue : StartSuccessValue);
                    discoUI.Show();
                }
                else if (ui)
                {
                    AddressablesHelper.DestroyRelease(ui.gameObject);
                }
            });
        }
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);

        // Clearing the last value means a later job starts with nothing to compare, so its first
        // update is never taken as a wrong move.
        successValues.Remove(playerController);

        UIDiscoJob discoUI;
        if (discoUIs.TryGetValue(playerController, out discoUI))
        {
            discoUIs.Remove(playerController);
            if (discoUI)
            {
                AddressablesHelper.DestroyRelease(discoUI.gameObject);
            }
        }
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        // Each player's progress goes to that player with their disco update.
        return null;
    }

    private DiscoDanceFloorPlayer GetFreeDanceFloor()
    {
        for (int i = 0; i < danceFloors.Length; i++)
        {
            if (danceFloors[i] != null && danceFloors[i].IsFree())
            {
                return danceFloors[i];
            }
        }
        return null;
    }

    private DiscoDanceFloorPlayer GetDanceFloor(PlayerController playerController)
    {
        for (int i = 0; i < danceFloors.Length; i++)
        {
            if (danceFloors[i] != null && playerController && danceFloors[i].controllerInUse == playerController)
            {
                return danceFloors[i];
            }
        }
        return null;
    }

    private static CameraFocus GetFloorCamera(DiscoDanceFloorPlayer danceFloor)
    {
        return danceFloor.cameraTransform ? danceFloor.cameraTransform.GetComponent<CameraFocus>() : null;
    }

    private IEnumerator ServerDanceBeats()
    {
        for (int beat = 0; beat < beatsPerDance; beat++)
        {
            foreach (KeyValuePair<DiscoDanceFloorPlayer, FloorDance> floorDance in floorDances)
            {
                DiscoDanceFloorGrid grid = floorDance.Key.grid;
                if (grid && grid.GetTileCount() > 0)
                {
                    // Random.Range with int arguments excludes the maximum, so any index from 0 to
                    // count − 1 can be picked, and the same tile can light on consecutive beats.
                    grid.SetLitTile(Random.Range(0, grid.GetTileCount()));
                }
                // All floors share the beat: their tiles light together and bDanced is cleared for
                // the new beat.
                floorDance.Value.litTime = Time.time;
                floorDance.Value.bDanced = false;
            }

            // The whole dance lasts beatsPerDance × secondsPerBeat, which is 30 × 1.5 = 45 s with
            // the defaults.
            yield return new WaitForSeconds(secondsPerBeat);

            foreach (DiscoDanceFloorPlayer danceFloor in new List<DiscoDanceFloorPlayer>(floorDances.Keys))
            {
                FloorDance dance = floorDances[danceFloor];
                // beats counts every finished beat, danced or not; hits counts only Perfect and
                // Good dances.
                dance.information.beats++;
                // A beat without a dance is a wrong move, as a dance off the lit tile is.
                ServerScore(danceFloor, dance, dance.bDanced ? (DiscoDanceFloorPressedState?)null : DiscoDanceFloorPressedState.TooEarly);
            }
        }

        serverDanceCoroutine = null;
        // Completion comes only from the coroutine running out, not from the players' scores.
        ServerJobCompleted();
    }

    /// <summary>
    /// The local players' dance button: the host judges its own players' dances, a client sends
    /// them to the server.
    /// </summary>
    private void UpdateLocalDancers()
    {
        for (int i = 0; i < localControllersOnJob.Count; i++)
        {
            PlayerController playerController = localControllersOnJob[i];
            PlayerControllerInputManager inputManager = playerController ? playerController.GetPlayerControllerInputManager() : null;
            Player player = inputManager ? inputManager.GetRewiredPlayer() : null;
            // GetButtonDown is true only on the frame of the press, so holding the button gives
            // one dance.
            if (player == null || !inputManager.IsGameplayInputEnabled() || !player.GetButtonDown(Rewired_DanceAction))
            {
                continue;
            }

            if (networkObject.IsServer())
            {
                ServerDance(playerController);
            }
            else
            {
                // The player is named by its controller's network id, and ServerRequestDance
                // checks that the sender owns it.
                networkObject.SendRPC(RPC_SERVER_DANCE, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
            }
        }
    }

    /// <summary>
    /// Judges the first dance of a beat.
    /// </summary>
    private void ServerDance(PlayerController playerController)
    {
        DiscoDanceFloorPlayer danceFloor = GetDanceFloor(playerController);
        FloorDance dance;
        // Presses are dropped when the player has no floor, no tile is lit, or this beat has
        // already been danced.
        if (danceFloor == null || !danceFloor.grid || danceFloor.grid.GetLitTile() < 0 || !floorDances.TryGetValue(danceFloor, out dance) || dance.bDanced)
        {
            return;
        }

        dance.bDanced = true;
        // A dance off the lit tile also sets bDanced, so the end of that beat does not penalise it
        // again: at most one wrong move per beat.
        ServerScore(danceFloor, dance, GetPressedState(danceFloor, dance));
    }

    private DiscoDanceFloorPressedState GetPressedState(DiscoDanceFloorPlayer danceFloor, FloorDance dance)
    {
        PlayerCharacter playerCharacter = danceFloor.controllerInUse.GetPlayerCharacter();
        // GetTileAt finds the tile under the character on the ground plane; a missing character
        // counts as off the tile.
        if (!playerCharacter || danceFloor.grid.GetTileAt(playerCharacter.GetPlayerPosition()) != danceFloor.grid.GetLitTile())
        {
            return DiscoDanceFloorPressedState.TooEarly;
        }
        // A press exactly at perfectSeconds still counts as Perfect because of the <=.
        return Time.time - dance.litTime <= perfectSeconds ? DiscoDanceFloorPressedState.Perfect : DiscoDanceFloorPressedState.Good;
    }

    /// <summary>
    /// Counts a move (none: only the beat changed) into the floor's dance and sends it to its
    /// player.
    /// </summary>
    private void ServerScore(DiscoDanceFloorPlayer danceFloor, FloorDance dance, DiscoDanceFloorPressedState? state)
    {
        // From 0.5, a Perfect gives 0.6, a Good 0.55 and a wrong move 0.4. A null state matches no
        // case, so only the update is sent.
        float successValue = dance.packet.successValue;
        switch (state)
        {
            case DiscoDanceFloorPressedState.Perfect:
                dance.information.hits++;
                dance.information.earnt += moneyPerPerfect;
                successValue += successPerPerfect;
                break;
            case DiscoDanceFloorPressedState.Good:
                dance.information.hits++;
                dance.information.earnt += moneyPerGood;
                successValue += successPerGood;
                break;
            case DiscoDanceFloorPressedState.TooEarly:
                successValue -= successPerWrongMove;
                break;
        }
        // Clamp01 keeps the meter between 0 and 1 however many moves pile up.
        dance.packet.successValue = Mathf.Clamp01(successValue);

        ServerSendDiscoUpdate(danceFloor);
    }

    private void ServerSendDiscoUpdate(DiscoDanceFloorPlayer danceFloor)
    {
        PlayerController playerController = danceFloor.controllerInUse;
        if (!playerController)
        {
            return;
        }

        FloorDance dance = floorDances[danceFloor];
        // When this peer owns the player, as for the host's own players, the update is applied
        // directly instead of by RPC.
        if (playerController.networkObject.IsOwner())
        {
            OnClientDiscoUpdate(playerController, dance.packet, dance.information);
        }
        else
        {
            // The RPC goes only to the player's owning connection and carries the player's network
            // id, so the receiver can find the controller.
            networkObject.SendRPC(RPC_CLIENT_DISCO_UPDATE, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), dance.packet, dance.information);
        }
    }

    private void OnClientDiscoUpdate(PlayerController playerController, DiscoUpdatePacket packet, DiscoJobInformation information)
    {
        float previousSuccessValue;
        // A wrong move is shown when the value falls below the last one received; the first update
        // for a player has nothing to compare against and never shows one.
        bool bWrongMove = successValues.TryGetValue(playerController, out previousSuccessValue) && packet.successValue < previousSuccessValue;
        successValues[playerController] = packet.successValue;

        UIDiscoJob discoUI;
        if (discoUIs.TryGetValue(playerController, out discoUI) && discoUI)
        {
            discoUI.SetDiscoSuccessValue(packet.successValue);
            discoUI.SetDoingWell(packet.successValue >= DoingWellSuccessValue);
            if (bWrongMove)
            {
                discoUI.TriggerWrongMove();
            }
        }

        if (objective && objectiveString != null)
        {
            // The objective shows hits, beats and money earnt, in that order.
            objective.SetJobObjective(objectiveString.GetLocalizedString(information.hits, information.beats, information.earnt), playerController);
        }
    }

    private void ServerRequestDance(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

        // Only the connection that owns the player dances for them.
        if (playerController && playerController.networkObject.GetOwner() == info.sender)
        {
            ServerDance(playerController);
        }
    }

    private void ClientDiscoUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        // Read in the order ServerSendDiscoUpdate wrote them: id, then packet, then information.
        DiscoUpdatePacket packet = reader.ReadHawkMessage<DiscoUpdatePacket>();
        DiscoJobInformation information = reader.ReadHawkMessage<DiscoJobInformation>();

        if (playerController)
        {
            OnClientDiscoUpdate(playerController, packet, information);
        }
    }
}
