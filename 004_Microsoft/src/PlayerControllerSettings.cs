/*
 * Keeps the player's easy grab setting in step between the owning client and the server. After
 * network setup, whenever the save slot changes and whenever settings are applied, the owner reads
 * the flag from its selected slot. It stores the flag locally and sends it to the server, which
 * accepts the value only from the owner.
 */
using HawkNetworking;

public class PlayerControllerSettings : HawkNetworkSubBehaviour
{
    byte RPC_SERVER_SET_EASY_GRAB_ENABLED;

    PlayerController playerController;
    SavePlayerSettingsData playerSettingsData;

    /// <summary>
    /// Read by IsEasyGrabEnabled; the owner sets it directly and the server sets it through the
    /// RPC.
    /// </summary>
    bool bEasyGrabEnabled;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_SERVER_SET_EASY_GRAB_ENABLED = networkObject.RegisterRPC(ServerSetEasyGrabEnabled);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        playerController = GetComponent<PlayerController>();
    }

    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);
        // The current slot is applied once here, since the slot event only reports later changes.
        OnLocalPlayerSaveSelectedSlotChanged(playerController, playerController.GetPlayerSaveSelectedSlot());

        playerController.onLocalPlayerSaveSelectedSlotChanged += OnLocalPlayerSaveSelectedSlotChanged;
    }

    private void OnEnable()
    {
        SaveGameManager.onApplySettings += SettingsUpdated;
    }

    private void OnDisable()
    {
        SaveGameManager.onApplySettings -= SettingsUpdated;
    }

    void OnLocalPlayerSaveSelectedSlotChanged(PlayerController controller, int saveSlotIndex)
    {
        SettingsUpdated();
    }

    void SettingsUpdated()
    {
        // Non-owners return, so each player reports only its own settings.
        if (!playerController || networkObject == null || !networkObject.IsOwner())
            return;

        playerSettingsData = SaveGameManager.Instance.GetPlayerSettingsData(playerController.GetPlayerSaveSelectedSlot());

        // Update Local
        OnEasyGrabUpdated(playerSettingsData.bUseEasyGrab);

        // Update Server
        networkObject.SendRPC(RPC_SERVER_SET_EASY_GRAB_ENABLED, RPCRecievers.Server, playerSettingsData.bUseEasyGrab);
    }

    void OnEasyGrabUpdated(bool bEasyGrabEnabled)
    {
        this.bEasyGrabEnabled = bEasyGrabEnabled;
    }

    void ServerSetEasyGrabEnabled(HawkNetReader reader, HawkRPCInfo info)
    {
        if (info.sender != networkObject.GetOwner())
            return;

        OnEasyGrabUpdated(reader.ReadBoolean());
    }

    public bool IsEasyGrabEnabled() { return bEasyGrabEnabled; }

}
