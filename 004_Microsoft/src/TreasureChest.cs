/*
 * Drives a treasure chest that opens while players stand in its trigger and hands out one
 * networked Present per configured reward. It hooks Wardrobe's network start and RPC registration
 * to get its network object and register its two RPCs. The server tracks players in the trigger,
 * animates the chest and broadcasts the open state. OnReward spawns presents fanned across 180
 * degrees around presentSpawn's facing, then tells every peer, by network ID, which reward each
 * present carries. Presents spawned here are destroyed along with the chest.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Wardrobe))]
[RequireComponent(typeof(Animator))]
[RequireComponent(typeof(ActionEnterExitInteract))]
public class TreasureChest : MonoBehaviour, IPresentCount
{
    [SerializeField]
    private WobblyPlayerCharacterTrigger onCharacterTrigger;

    [SerializeField]
    private Present presentPrefab;

    [SerializeField]
    private TreasureChestReward[] rewards;

    [SerializeField]
    private Transform presentSpawn;

    [SerializeField]
    private ParticleSystem openParticle;

    [SerializeField, EventRef]
    private string openSound = "event:/Objects/Objects_TreasureChestOpening";

    [SerializeField, EventRef]
    private string closeSound = "event:/Objects/Objects_TreasureChestClosing";

    private bool bOpen;

    /// <summary>
    /// One entry per enter event; the chest stays open until exits bring the list back to empty.
    /// </summary>
    private List<PlayerCharacter> triggeringCharacters = new List<PlayerCharacter>();
    /// <summary>
    /// Presents this instance spawned on the server; OnDestroy destroys their network objects.
    /// </summary>
    private readonly List<Present> spawnedPresents = new List<Present>();

    private Wardrobe wardrobe;
    private HawkNetworkObject networkObject;
    private byte RPC_CLIENT_SET_OPEN;
    private byte RPC_CLIENT_SET_PRESENT_DATA;

    /// <summary>
    /// Set on the first server call to OnReward, so rewards are spawned only once per chest.
    /// </summary>
    private bool bHandledRewards;

    protected void Awake()
    {
        wardrobe = GetComponent<Wardrobe>();
        if (wardrobe)
        {
            // Network start and RPC registration come through the Wardrobe, so networkObject stays
            // null until its networkStart callback runs.
            wardrobe.networkStart.AddCallback(NetworkStart);
            wardrobe.registerRPCs.AddCallback(RegisterRPCs);
        }

        if (onCharacterTrigger)
        {
            onCharacterTrigger.onServerPlayerEnter += OnServerPlayerEnter;
            onCharacterTrigger.onServerPlayerExit += OnServerPlayerExit;
        }
    }

    private void OnDestroy()
    {
        for (int i = 0; i < spawnedPresents.Count; i++)
        {
            if (spawnedPresents[i])
            {
                spawnedPresents[i].networkObject.Destroy();
            }
        }
    }

    private void OnValidate()
    {
        if (rewards != null)
        {
            // Gives every reward a non-empty GUID that is unique within this chest. An empty GUID,
            // or a repeat of an earlier one, is replaced with a new one, while the first holder of
            // a GUID keeps it.
            var usedGUIDs = new List<string>();

            foreach (var reward in rewards)
            {
                var guid = reward.guid;

                if (string.IsNullOrEmpty(guid) || usedGUIDs.Contains(guid))
                {
                    reward.guid = Guid.NewGuid().ToString();
                    usedGUIDs.Add(reward.guid);
                }
                else
                {
                    usedGUIDs.Add(reward.guid);
                }
            }
        }
    }

    protected void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    protected void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_SET_OPEN = networkObject.RegisterRPC(ClientSetOpen);
        RPC_CLIENT_SET_PRESENT_DATA = networkObject.RegisterRPC(ClientSetPresentData);
    }

    private void SpawnPresent(TreasureChestReward chestReward, float angle)
    {
        if (networkObject == null)
        {
            return;
        }

        if (!networkObject.IsServer())
        {
            return;
        }

        if (presentPrefab == null)
        {
            return;
        }

        NetworkPrefab.SpawnNetworkPrefab(presentPrefab.gameObject, (networkBehaivour) =>
        {
            var present = networkBehaivour as Present;
            if (present)
            {
                // The reward is sent as its index in rewards, which both sides share through the
                // serialized array.
                var rewardIndex = Array.FindIndex(rewards, (x) => x == chestReward);
                if (rewardIndex >= 0)
                {
                    // Sent to all peers so each one attaches the reward data once the present
                    // exists there.
                    this.networkObject.SendRPC(RPC_CLIENT_SET_PRESENT_DATA, RPCRecievers.All, present.networkObject.GetNetworkID(), System.Convert.ToByte(rewardIndex));
                }

                spawnedPresents.Add(present);
            }
        }, presentSpawn.position, presentSpawn.rotation * Quaternion.Euler(Vector3.up * angle), null, true, true, false, true);
    }

    public void OnReward()
    {
        if (bHandledRewards)
        {
            return;
        }

        if (networkObject == null)
        {
            return;
        }

        if (!networkObject.IsServer())
        {
            return;
        }

        bHandledRewards = true;

        if (rewards != null)
        {
            if (rewards.Length == 1)
            {
                SpawnPresent(rewards[0], 0);
            }
            else
            {
                // Splits 180 degrees into equal slots and puts each present at a slot centre. With
                // 3 rewards the spread is 60 and the angles are -60, 0 and 60; with 2 rewards they
                // are -45 and 45. An empty array spawns nothing.
                var spread = 180f / rewards.Length;

                for (int i = 0; i < rewards.Length; i++)
                {
                    var chestReward = rewards[i];
                    if (chestReward != null)
                    {
                        float seperation = (i + 1) * spread - 90f - spread * 0.5f;
                        SpawnPresent(chestReward, seperation);
                    }
                }
            }
        }
    }

    public void OnChestOpening()
    {
        RuntimeManager.PlayOneShot(openSound, transform.position);

        if (openParticle)
        {
            openParticle.Play();
        }
    }

    public void OnChestClosing()
    {
        RuntimeManager.PlayOneShot(closeSound, transform.position);

        if (openParticle)
        {
            openParticle.Stop();
        }
    }

    private void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        triggeringCharacters.Add(playerCharacter);
        SetChestOpen(true);
    }

    private void OnServerPlayerExit(PlayerCharacter playerCharacter)
    {
        triggeringCharacters.Remove(playerCharacter);
        if (triggeringCharacters.Count == 0)
        {
            // When the last tracked player leaves, the open state falls back to the wardrobe's
            // GetDriverController result rather than always closing.
            SetChestOpen(wardrobe.GetDriverController());
        }
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }

    public bool IsOpen()
    {
        return bOpen;
    }

    public int GetPresentCount()
    {
        if (rewards == null)
        {
            return 0;
        }

        return rewards.Length;
    }

    public void GetPresentGUIDs(List<string> guids)
    {
        if (rewards != null)
        {
            foreach (var reward in rewards)
            {
                guids.Add(reward.guid);
            }
        }
    }

    private void SetChestOpen(bool bOpen)
    {
        // Repeated calls with the same state do nothing, so the animation trigger and RPC fire
        // only on a real change.
        if (this.bOpen == bOpen)
        {
            return;
        }

        this.bOpen = bOpen;

        var animator = GetComponent<Animator>();
        if (animator)
        {
            animator.SetBool("bOpen", bOpen);
            animator.SetTrigger("tMoving");
        }

        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_OPEN, true, RPCRecievers.All, bOpen);
        }
    }

    private void ClientSetOpen(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied the state before broadcasting. A client's nested SetChestOpen
        // does not resend, because that peer is not the server.
        if (networkObject.IsServer())
        {
            return;
        }

        var bOpen = reader.ReadBoolean();
        SetChestOpen(bOpen);
    }

    private void ClientSetPresentData(HawkNetReader reader, HawkRPCInfo info)
    {
        var presentNetworkID = reader.ReadUInt32();
        var chestRewardIndex = reader.ReadByte();
        if (chestRewardIndex >= 0 && chestRewardIndex < rewards.Length)
        {
            var chestReward = rewards[chestRewardIndex];
            // The present may not exist on this peer yet when the RPC arrives, so applying the
            // reward waits until its network object is available.
            StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<Present>(presentNetworkID, (x) =>
            {
                if (chestReward != null)
                {
                    var guidComponent = x.GetGUIDComponent();
                    if (guidComponent)
                    {
                        guidComponent.SetGUID(Guid.Parse(chestReward.guid));
                    }
                    x.SetRewards(chestReward.rewards);
                }
            }));
        }
    }
}
