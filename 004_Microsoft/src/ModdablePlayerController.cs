/*
 * Player controller with a sandbox UI that the server can switch on or off for the owning player,
 * plus save-data handling. ServerSetSandboxUIEnabled records the server-side state and broadcasts
 * it. On receipt, only the local player's instance creates or destroys the UI, and it re-applies
 * its last state whenever a player-based UI is assigned. Loaded save data is round-tripped through
 * BinaryFormatter before the base controller handles it.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using HawkNetworking;
using UnityEngine;



public class ModdablePlayerController : PlayerController
{
    byte RPC_CLIENT_SET_SANDBOX_UI_ENABLED;
    
    [SerializeField]
    UIPlayerBasedCanvas sandboxUIPrefab;
    UIElement sandboxUIInstance;

    /// <summary>
    /// Server-side record of the last state broadcast, used to skip repeat sends and in
    /// IsSandboxEnabled.
    /// </summary>
    bool bServerSandboxUIEnabled;
    
    /// <summary>
    /// Last state applied on this peer, kept so it can be re-applied when a player-based UI arrives
    /// later.
    /// </summary>
    bool bSandboxUIEnabled;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_SANDBOX_UI_ENABLED = networkObject.RegisterRPC(ClientSetSandboxUIEnabled, RPCValidateMask.Server);
    }

    public void ServerSetSandboxUIEnabled(bool bEnabled)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        //if we are the same as our server state, no need to tell clients
        if (bServerSandboxUIEnabled == bEnabled)
        {
            return;
        }
        
        bServerSandboxUIEnabled = bEnabled;
        networkObject.SendRPC(RPC_CLIENT_SET_SANDBOX_UI_ENABLED, RPCRecievers.All, bEnabled);
    }

    protected override void OnLoadedSaveData(SavePlayerPersistentData playerPersistentData)
    {
        //hacking this data to be dynamic so moddable playercontrollers can accept it from anywhere
        using (MemoryStream mem = new MemoryStream()) {
            BinaryFormatter bf = new BinaryFormatter();
            // Serializing and then deserializing yields a new object graph of the same type; this
            // throws if SavePlayerPersistentData or anything it references is not serializable.
            bf.Serialize(mem, playerPersistentData);
            mem.Seek(0, SeekOrigin.Begin);  // Rewind the memory stream for further reading.
            
            playerPersistentData = (SavePlayerPersistentData)bf.Deserialize(mem);
        }

        base.OnLoadedSaveData(playerPersistentData);
    }

    protected override void OnPlayerBasedUIAssigned(PlayerBasedUI playerBasedUI)
    {
        base.OnPlayerBasedUIAssigned(playerBasedUI);

        // The UI cannot be built without a player-based UI, so a state received earlier is applied
        // now.
        SetSandboxUIEnabled_Internal(bSandboxUIEnabled);
    }

    void SetSandboxUIEnabled_Internal(bool bEnabled)
    {
        bSandboxUIEnabled = bEnabled;

        if (bEnabled)
        {
            // Skipped if an instance already exists or the prefab or player UI is missing;
            // bSandboxUIEnabled is still recorded, so a later UI assignment retries.
            if (!sandboxUIInstance && sandboxUIPrefab && GetPlayerBasedUI())
            {
                PlayerControllerUI controllerUI = GetPlayerControllerUI();
                if (controllerUI)
                {
                    sandboxUIInstance = controllerUI.CreateUIOnGameplayCanvas(sandboxUIPrefab);
                    if (sandboxUIInstance)
                    {
                        sandboxUIInstance.Show();
                    }
                }
            }
        }
        else
        {
            if (sandboxUIInstance)
            {
                sandboxUIInstance.Hide();
                // Hide runs before Destroy, and the reference is cleared so a later enable creates
                // a new instance.
                Destroy(sandboxUIInstance.gameObject);
                sandboxUIInstance = null;
            }
        }
    }

    void ClientSetSandboxUIEnabled(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only host-sent updates apply, and non-local copies of this controller ignore the value.
        if (!info.sender.IsHost)
        {
            return;
        }

        if (IsLocal())
        {
            SetSandboxUIEnabled_Internal(reader.ReadBoolean());
        }
    }

    public bool IsSandboxEnabled()
    {
        // True if either the locally applied state or the server-side state is on, so on the
        // server it reflects the broadcast value even for players who are not local there.
        return bSandboxUIEnabled || bServerSandboxUIEnabled;
    }
}
