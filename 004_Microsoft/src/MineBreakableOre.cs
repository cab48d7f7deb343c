/*
 * Handles a rock that breaks either from an explosion within 4 units or after three hand-tool
 * hits. Only the server does the breaking. It marks the rock mined, runs OnMined locally, tells
 * the other peers through an RPC so they run OnMined too, and passes 1 to the network Destroy.
 * OnMined hides the rock and plays the destroy particle on every peer. Only on the server does it
 * also roll an optional bonus prefab and spawn small, mid or large ore pieces, giving them the
 * explosion's force when there was one. Each hand-tool hit also sends its contact point to all
 * peers so they can play a hit particle.
 */
using System;
using HawkNetworking;
using ModWobblyLife;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class MineBreakableOre : HawkNetworkBehaviour, IExplode, IModExplode
{
    /// <summary>
    /// RPC ids are filled in by RegisterRPCs and passed back to SendRPC. They are only valid after
    /// registration.
    /// </summary>
    private byte RPC_CLIENT_ON_MINED;
    private byte RPC_CLIENT_ON_HANDTOOL_HIT;

    [SerializeField]
    private AssetReference
        orePrefab_SmallRef; 

    [SerializeField]
    private AssetReference
        orePrefab_MidRef;

    [SerializeField]
    private AssetReference
        orePrefab_LargeRef;

    [SerializeField]
    private BaseParticle
        destroyParticle;

    [SerializeField]
    private BaseParticle
        handToolHitParticlePrefab;
    [SerializeField]
    private GameObject[]
        randomObjectPrefabs;

    [Range(0,1)]
    [SerializeField]
    private float
        spawnObjectPercentage;


    /// <summary>
    /// Guards OnMined so it runs at most once per peer. The server sets it in Mine, and clients set
    /// it in ClientOnMined.
    /// </summary>
    private bool bMined;

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ON_MINED = networkObject.RegisterRPC(ClientOnMined);
        RPC_CLIENT_ON_HANDTOOL_HIT = networkObject.RegisterRPC(ClientOnHandToolHit);
    }

    public void Explode(ExplodeData data)
    {
        // Distance is measured to the rock's pivot. An explosion 3.5 units away mines it, and one
        // 4.5 units away does not.
        if ((data.position - transform.position).magnitude <= 4)
            Mine(data);
    }

    void Mine(ExplodeData? data)
    {
        // Calls on a peer that is not the server fall through and do nothing, so clients only
        // break the rock when the server's RPC arrives.
        if (bMined || networkObject == null) return;

        if (networkObject.IsServer())
        {
            // The flag is set before the effects and the RPC so a second explosion or hit in the
            // same frame cannot mine it again. Others leaves out the server, which has already run
            // OnMined on the line before.
            bMined = true;
            OnMined(data);
            networkObject.SendRPC(RPC_CLIENT_ON_MINED, RPCRecievers.Others);
            networkObject.Destroy(1);
        }
    }
    void SpawnRandomPrefab()
    {
        // Without a destroy particle, the bonus prefab spawns at the rock's own transform.
        var destroyParticleTransform = destroyParticle ? destroyParticle.transform : transform;
        // With spawnObjectPercentage 0.25, the roll Random.value <= 0.25 passes about one time in
        // four. A value of 0 turns the bonus off completely.
        if (spawnObjectPercentage > 0 && destroyParticleTransform && UnityEngine.Random.value <= spawnObjectPercentage && randomObjectPrefabs != null && randomObjectPrefabs.Length > 0)
        {
            // The integer Random.Range excludes its upper bound, so the index always lands inside
            // the array.
            var spawnPrefab = randomObjectPrefabs[UnityEngine.Random.Range(0, randomObjectPrefabs.Length)];
            if (spawnPrefab)
            {
                NetworkPrefab.SpawnNetworkPrefab(spawnPrefab, null, destroyParticleTransform.transform.position, destroyParticleTransform.transform.rotation, null, true, false, false, true);
            }
        }
    }
    void OnMined(ExplodeData? data)
    {
        if (networkObject == null) return;

        if (networkObject.IsServer())
            SpawnRandomPrefab();

        if (destroyParticle)
            destroyParticle.PlayAndDestroy();

        // The rock is hidden on every peer. The server still reads its transform and renderer
        // bounds below to place the pieces.
        gameObject.SetActive(false);

        if (networkObject.IsServer())
        {
            // Pieces start at the pivot, or at the mesh bounds centre when a MeshRenderer is
            // present.
            Vector3 spawnPosition = transform.position;

            MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
            if (meshRenderer)
                spawnPosition = meshRenderer.bounds.center;

            // The tiers are rolled in order. Mid wins when the first roll is over 0.6, about 40%.
            // Otherwise large wins when a new roll is over 0.8, about 0.6 × 0.2 = 12%. Otherwise
            // small wins, about 48%. For example, a first roll of 0.7 picks mid, and an inner roll
            // of 0.9 makes it two mid pieces.
            int amount = 1;
            AssetReference reference = null;
            bool bFinished = false;

            //Mid
            if (!bFinished && UnityEngine.Random.value > 0.6f)
            {
                if (UnityEngine.Random.value > 0.8f)
                {
                    amount = 2;
                }
                else
                {
                    amount = 1;
                }

                reference = orePrefab_MidRef;
                bFinished = true;

                UnityEngine.Debug.Log("Mined Ore: Mid " + amount.ToString());
            }

            //Large
            if (!bFinished && UnityEngine.Random.value > 0.8f)
            {
                amount = 1;

                reference = orePrefab_LargeRef;
                bFinished = true;

                UnityEngine.Debug.Log("Mined Ore: Large " + amount.ToString());
            }

            // Fallback
            if (!bFinished)
            {
                // Small gives three pieces when this roll is over 0.6 (40%), two when it is over
                // 0.3 (30%), and one otherwise (30%).
                float value = UnityEngine.Random.value;

                if (value > 0.6f)
                {
                    amount = 3;
                }
                else if (value > 0.3f)
                {
                    amount = 2;
                }
                else
                {
                    amount = 1;
                }

                reference = orePrefab_SmallRef;
                bFinished = true;
                UnityEngine.Debug.Log("Mined Ore: Small " + amount.ToString());
            }


            // If the chosen tier's reference is unset or has no valid key, no ore spawns at all.
            if (reference != null && reference.RuntimeKeyIsValid())
            {
                //spawn random ore
                for (int i = 0; i < amount; i++)
                {
                    // Every piece spawns at the same point. When mining came from a hand tool,
                    // data is null, so the pieces get no force.
                    NetworkPrefab.SpawnNetworkPrefab(reference, (HawkNetworkBehaviour mineOreInstance) =>
                    {
                        //set explode force when spawning
                        if (mineOreInstance && data != null)
                        {
                            data.Value.ApplyForce(mineOreInstance.GetComponent<Rigidbody>());
                        }
                    }, spawnPosition, transform.rotation, null, true, true, false, true);
                }
            }

        }
    }

    void OnCollisionEnter(Collision collision)
    {
        // The hit counter lives in each instance separately, and only the server's Mine call acts
        // on it.
        var handtool = collision.collider.gameObject.GetComponentElseParent<HandTool>();
        if (handtool && handtool.TryHit())
        {
            // The counter starts at 3, so the third successful TryHit brings it to 0 and mines the
            // rock.
            handToolHitsRemaining--;

            if (collision.contactCount > 0)
            {
                var contact = collision.GetContact(0);
                // All includes the sender, so the peer that detected the hit plays its own
                // particle as well.
                networkObject.SendRPC(RPC_CLIENT_ON_HANDTOOL_HIT, RPCRecievers.All, contact.point);
            }
            if (handToolHitsRemaining == 0)
            {
                Mine(null);
            }
        }
    }

    void ClientOnMined(HawkNetReader reader, HawkRPCInfo info)
    {
        // Ignores a repeated mined RPC on this peer.
        if (bMined) return;

        bMined = true;
        OnMined(null);
    }

    void ClientOnHandToolHit(HawkNetReader reader, HawkRPCInfo info)
    {
        Vector3 pointOfContact = reader.ReadVector3();
        // Reads the contact point written by SendRPC in OnCollisionEnter and plays the hit
        // particle there through the shared ParticleManager.
        UnitySingleton<ParticleManager>.Instance.PopPlayPush(handToolHitParticlePrefab, pointOfContact, Quaternion.identity, 1, SoundRoom.None);
    }

    private byte handToolHitsRemaining = 3;
}
