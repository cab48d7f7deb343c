/*
 * Keeps the local positions of a fixed list of transforms in step across the network. The server
 * samples them about once per second and sends the whole list unreliably to the other peers. Each
 * receiving peer writes every value back onto the transform in the same slot. The RPC id is
 * assigned through the PlayerCharacter's registration callback, and list indices must match the
 * serialized transform array on every peer.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerCharacterNetworkPositionPatcher : MonoBehaviour
{
    /// <summary>
    /// Seconds between server sends. Update compares Time.time with lastSyncTime, so a value of 1
    /// means at most one send per second.
    /// </summary>
    private const float SERVER_SYNC_RATE = 1f;

    /// <summary>
    /// RPC id returned by RegisterRPC in RegisterRPCs; it keeps its default value until that
    /// callback runs.
    /// </summary>
    private byte RPC_CLIENT_CHARACTER_NETWORK_POSITION_PATCHER;

    [SerializeField]
    private Transform[] transformsToSyncPosition;

    private PlayerCharacter playerCharacter;

    private float lastSyncTime;

    private void Awake()
    {
        playerCharacter = GetComponent<PlayerCharacter>();
        if (playerCharacter)
        {
            playerCharacter.registerRPCs.AddCallback(RegisterRPCs);
        }

        // Every slot gets an entry, zero for a null transform, so index i matches the array slot.
        foreach (var item in transformsToSyncPosition)
        {
            if (item)
                transformPositions.Add(new(item.localPosition));
            else
                transformPositions.Add(new(Vector3.zero));
        }
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_CHARACTER_NETWORK_POSITION_PATCHER =
            networkObject.RegisterRPC(ClientCharacterNetworkPositionPatcher);
    }

    private void Update()
    {
        if (!playerCharacter || playerCharacter.networkObject is null)
            return;

        if (playerCharacter.networkObject.IsServer())
        {
            if (Time.time - lastSyncTime >= SERVER_SYNC_RATE)
            {
                lastSyncTime = Time.time;
                ServerCharacterNetworkPositionPatcher();
            }
        }
    }

    private void ServerCharacterNetworkPositionPatcher()
    {
        if (!playerCharacter.networkObject.IsServer())
            return;

        for (int i = 0; i < transformsToSyncPosition.Length; i++)
        {
            var t = transformsToSyncPosition[i];
            // A null slot is skipped, so it keeps its previous value, which is zero from Awake.
            if (t)
            {
                transformPositions[i] = t.localPosition;
            }
        }

        // Sent unreliably: a lost packet is simply replaced by the next send about a second later.
        playerCharacter.networkObject.SendRPCUnreliable(
            RPC_CLIENT_CHARACTER_NETWORK_POSITION_PATCHER,
            RPCRecievers.Others,
            transformPositions.SerializeNonAlloc()
        );
    }

    private HawkMessageList<HawkVector3Type> transformPositions = new();

    private void ClientCharacterNetworkPositionPatcher(HawkNetReader reader, HawkRPCInfo info)
    {
        var vectors = reader.ReadBytesAndSize().Deserialize<HawkMessageList<HawkVector3Type>>();
        // If the list length differs from the local array, the whole message is dropped and no
        // transform changes.
        if (vectors.Count == transformsToSyncPosition.Length)
        {
            for (int i = 0; i < transformsToSyncPosition.Length; i++)
            {
                var t = transformsToSyncPosition[i];
                if (t)
                {
                    t.localPosition = vectors[i];
                }
            }
        }
    }
}
