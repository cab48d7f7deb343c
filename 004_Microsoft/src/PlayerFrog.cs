/*
 * Turns a player into a frog and back over the network. The server calls
 * ServerAssignPlayerController, which sends the controller's network ID to every receiver. Each
 * peer waits for that controller to exist and binds it in OnControllerAssigned. There the local
 * owner gets a turn-back hint and camera focus, and the server passes the player's character to
 * PlayerCharacter.FakeHide and listens for the controller's destruction and character spawns.
 * Pressing the hint asks the server to turn back; the server checks the sender, respawns the
 * character at a spawn point on the frog and tells peers to play the reappear effect. FrogInput,
 * PlayerFrogInput and PlayerFrogMovementPacket carry the frog's input and movement state.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Serialization;

public class PlayerFrog : HawkNetworkBehaviour
{
    /// <summary>
    /// RPC ids assigned in RegisterRPCs; they must be set before any SendRPC uses them.
    /// </summary>
    private byte RPC_CLIENT_ASSIGN_CONTROLLER;
    private byte RPC_SERVER_REQUEST_TURN_BACK;
    private byte RPC_CLIENT_PLAY_REAPPEAR_PLAYER;

    [SerializeField]
    private LocalizedString turnBackText;

    [SerializeField]
    private BaseParticle reappearPlayerFX;

    private PlayerController playerController;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_ASSIGN_CONTROLLER = networkObject.RegisterRPC(ClientAssignController, RPCValidateMask.Server);
        RPC_SERVER_REQUEST_TURN_BACK = networkObject.RegisterRPC(ServerRequestTurnBack);
        RPC_CLIENT_PLAY_REAPPEAR_PLAYER = networkObject.RegisterRPC(ClientPlayReappearPlayer);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    public void ServerAssignPlayerController(PlayerController playerController)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        if (!playerController)
        {
            return;
        }
        // A frog binds one controller; later calls are ignored.
        if (this.playerController)
        {
            return;
        }

        // After 0.2 seconds, the controller's player transform is pointed at the frog, if the
        // controller still exists.
        StartCoroutine(CorrectionCoroutine());

        // Binding happens in ClientAssignController when this RPC arrives, not here, so
        // this.playerController stays unset until then.
        networkObject.SendRPC(RPC_CLIENT_ASSIGN_CONTROLLER, true, RPCRecievers.All, playerController.networkObject.GetNetworkID());

        IEnumerator CorrectionCoroutine()
        {
            yield return new WaitForSeconds(0.2f);
            if (playerController)
            {
                playerController.SetPlayerTransform(transform);
            }
        }
    }

    public void ClientRequestTurnBack()
    {
        if (networkObject == null)
        {
            return;
        }

        networkObject.SendRPC(RPC_SERVER_REQUEST_TURN_BACK, RPCRecievers.Server);
    }

    private void SetInputHintVisible(bool bVisible)
    {
        // Only the owning local player sees or loses the hint.
        if (playerController && playerController.IsLocal())
        {
            PlayerControllerInputHint inputHint = playerController.GetPlayerControllerInputHint();
            if (inputHint)
            {
                if (bVisible)
                {
                    // Registered with this frog as owner and the action name, so RemoveHint with
                    // the same pair can take it back.
                    inputHint.AddHint(this, "Character_Special_02", turnBackText.GetLocalizedString(), OnAction);
                }
                else
                {
                    inputHint.RemoveHint(this, "Character_Special_02");
                }
            }
        }
    }

    private void OnAction(InputHintData hintData, Rewired.Player player)
    {
        // Acts only on the press, not while held; the hint is removed before the request so one
        // press sends one request.
        if (player.GetButtonDown(hintData.actionName))
        {
            SetInputHintVisible(false);
            ClientRequestTurnBack();
        }
    }

    /// <summary>
    /// Undoes the subscriptions and the interaction change made when the controller was assigned.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (playerController)
        {
            OnControllerUnassigned(playerController);
        }
    }

    private void OnControllerAssigned(PlayerController playerController)
    {
        // Keeps the first bound controller if the assign RPC arrives again.
        if (this.playerController)
        {
            return;
        }
        if (!playerController)
        {
            return;
        }

        this.playerController = playerController;

        SetInputHintVisible(true);

        if (playerController.IsLocal())
        {
            CameraFocus cameraFocus = GetComponent<CameraFocus>();
            if (cameraFocus)
            {
                playerController.SetOwnerCameraFocus(cameraFocus);
            }
            // Turns off the controller's normal action interaction while it is a frog;
            // OnControllerUnassigned turns it back on.
            playerController.GetPlayerControllerInteractor().SetActionInteractEnabled(this, false);
        }

        if (networkObject.IsServer())
        {
            // Both subscriptions are server-only and are removed in OnControllerUnassigned.
            playerController.onDestroy.AddCallback(OnPlayerControllerDestroyed);
            playerController.onServerPlayerSpawned += OnServerPlayerCharacterSpawned;

            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if (playerCharacter)
            {
                PlayerCharacter.FakeHide(playerCharacter, GetComponent<Rigidbody>());
            }
        }
    }

    private void OnControllerUnassigned(PlayerController playerController)
    {
        if (!playerController)
        {
            return;
        }

        SetInputHintVisible(false);

        if (networkObject.IsServer())
        {
            playerController.onDestroy.RemoveCallback(OnPlayerControllerDestroyed);
            playerController.onServerPlayerSpawned -= OnServerPlayerCharacterSpawned;
        }

        if (playerController.IsLocal())
        {
            playerController.GetPlayerControllerInteractor().SetActionInteractEnabled(this, true);
        }
    }

    private void OnPlayerControllerDestroyed(HawkNetworkBehaviour networkBehaviour)
    {
        // If the controller goes away, the frog vanishes too.
        if (networkObject != null && gameObject)
        {
            VanishComponent.VanishAndDestroy(gameObject);
        }
    }

    private void OnServerPlayerCharacterSpawned(PlayerController arg1, PlayerCharacter arg2)
    {
        // Once the server reports a character spawned for this controller, the frog's network
        // object is destroyed.
        networkObject.Destroy();
    }

    private void ClientPlayReappearPlayer(HawkNetReader reader, HawkRPCInfo info)
    {
        if (reappearPlayerFX)
        {
            UnitySingleton<ParticleManager>.Instance.PopPlayPush(reappearPlayerFX, transform.position, transform.rotation);
        }
    }

    private void ServerRequestTurnBack(HawkNetReader reader, HawkRPCInfo info)
    {
        if (playerController)
        {
            // Only the controller's owner or the host may turn the frog back; requests from other
            // senders are ignored.
            if (info.sender == playerController.networkObject.GetOwner() || info.sender.IsHost)
            {
                BaseGamemode gamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
                if (gamemode)
                {
                    // Hack to update world near frog location while the frog is inactive
                    GameObject temp = new GameObject("Keep Area Loaded Temp");
                    // The temporary object holds a WorldKeepChunkLoadedLock at the frog's position
                    // for one second and is then destroyed.
                    temp.transform.position = transform.position;
                    temp.AddComponent<WorldKeepChunkLoadedLock>();
                    Destroy(temp, 1.0f);

                    // The spawn point is added as a component on the frog itself and handed to the
                    // respawn.
                    PlayerCharacterSpawnPoint spawnPoint = gameObject.AddComponent<PlayerCharacterSpawnPoint>();
                    gamemode.RespawnPlayerCharacter(playerController, spawnPoint, true);

                    networkObject.SendRPC(RPC_CLIENT_PLAY_REAPPEAR_PLAYER, RPCRecievers.All);
                }
            }
        }
    }

    private void ClientAssignController(HawkNetReader reader, HawkRPCInfo info)
    {
        // The ID can arrive before that controller exists on this peer, so binding waits until its
        // network object is available; a null result binds nothing.
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<PlayerController>(reader.ReadUInt32(), (x) =>
        {
            if (x)
            {
                OnControllerAssigned(x);
            }
        }));
    }

    public PlayerController GetPlayerController()
    {
        return playerController;
    }
}

public struct FrogInput : IInput
{
    public float acceleration;
    public float side;
    public float cameraX;
    public float cameraY;
    public bool bJump;

    public void ResetInput()
    {
        // Clears movement and jump but keeps the camera angles, so the last aim survives a reset.
        bJump = false;
        acceleration = 0.0f;
        side = 0.0f;
    }

    public void Deserialize(HawkNetReader reader)
    {
        // Must mirror Serialize's order: acceleration, side, cameraX, cameraY, then bJump.
        acceleration = reader.ReadCompressedSingleInput();
        side = reader.ReadCompressedSingleInput();
        cameraX = reader.ReadCompressedAngle();
        cameraY = reader.ReadCompressedAngle();
        bJump = reader.ReadBoolean();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(acceleration);
        writer.WriteCompressedInput(side);
        writer.WriteCompressedAngle(cameraX);
        writer.WriteCompressedAngle(cameraY);
        writer.Write(bJump);
    }
}

public class PlayerFrogInput : InputBufferMonoBehaviour<FrogInput>
{
    private CameraFocusFrog cameraFocus;
    private PlayerFrog playerFrog;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        playerFrog = GetComponent<PlayerFrog>();
        cameraFocus = GetComponent<CameraFocusFrog>();
    }

    protected override void HandleInput()
    {
        // Only the controller bound to the frog drives it, and only on that controller's local
        // machine.
        PlayerController driver = playerFrog.GetPlayerController();
        if (driver && driver.IsLocal())
        {
            PlayerControllerInputManager inputManager = driver.GetPlayerControllerInputManager();
            if (!inputManager)
            {
                return;
            }
            Rewired.Player rewiredPlayer = inputManager.GetRewiredPlayer();
            if (rewiredPlayer != null)
            {
                FrogInput input = new FrogInput();
                // Camera angles come from the frog's camera focus; the movement axes and the held
                // jump button come from the driver's Rewired player.
                input.cameraX = cameraFocus.GetRotationEulers().x;
                input.cameraY = cameraFocus.GetRotationEulers().y;
                input.acceleration = rewiredPlayer.GetAxis("Vertical");
                input.side = rewiredPlayer.GetAxis("Horizontal");
                input.bJump = rewiredPlayer.GetButton("Jump");
                EnqueueInput(input, false);
            }
        }
    }
}

internal class PlayerFrogMovementPacket : IHawkMessage
{
    public float movementSpeed;
    public bool bIsMoving;
    public bool bIsGrounded;
    public bool bInWater;

    public void Deserialize(HawkNetReader reader)
    {
        // Reads the fields in the order Serialize writes them; the two methods must change
        // together.
        movementSpeed = reader.ReadCompressedSingleInput();
        bIsMoving = reader.ReadBoolean();
        bIsGrounded = reader.ReadBoolean();
        bInWater = reader.ReadBoolean();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(movementSpeed);
        writer.Write(bIsMoving);
        writer.Write(bIsGrounded);
        writer.Write(bInWater);
    }
}
