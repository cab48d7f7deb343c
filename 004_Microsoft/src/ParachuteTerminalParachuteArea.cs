using HawkNetworking;
using UnityEngine;

/// <summary>
/// A parachute drop: the entering player's machine plays the plane animation, which asks the
/// server to put the player in the sky above the area to parachute down.
/// </summary>
public class ParachuteTerminalParachuteArea : ParachuteTerminalArea
{
    [SerializeField]
    private ParachuteTerminalPlaneAnimation planeAnimationPrefab;

    [SerializeField]
    private Transform parachuteSpawnTransform;

    private byte RPC_CLIENT_PLAY_PLANE;
    private byte RPC_SERVER_SPAWN_FROM_ANIMATION;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_PLANE = networkObject.RegisterRPC(ClientPlayPlane, RPCValidateMask.Server);
        RPC_SERVER_SPAWN_FROM_ANIMATION = networkObject.RegisterRPC(ServerSpawnFromAnimation);
    }

    public override void ServerEnter(PlayerController playerController)
    {
        if (!playerController || networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_PLAY_PLANE, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
    }

    private void ClientPlayPlane(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (!playerController || !playerController.IsLocal())
        {
            return;
        }

        if (planeAnimationPrefab)
        {
            ParachuteTerminalPlaneAnimation planeAnimation = Instantiate(planeAnimationPrefab);
            planeAnimation.Set(playerController, this);
        }
        else
        {
            ClientRequestSpawnFromAnimation(playerController);
        }
    }

    /// <summary>
    /// Client (owner): the plane has reached the drop point; asks the server to place the player.
    /// </summary>
    public void ClientRequestSpawnFromAnimation(PlayerController playerController)
    {
        if (!playerController || networkObject == null)
        {
            return;
        }

        networkObject.SendRPC(RPC_SERVER_SPAWN_FROM_ANIMATION, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
    }

    private void ServerSpawnFromAnimation(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        // Only the player's own machine may ask to drop that player.
        if (!playerController || playerController.networkObject.GetOwner() != info.sender)
        {
            return;
        }

        PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
        Transform spawnTransform = parachuteSpawnTransform ? parachuteSpawnTransform : transform;
        if (playerCharacter)
        {
            playerCharacter.SetPlayerPositionAndRotation(spawnTransform.position, spawnTransform.rotation);
        }
    }
}
