/*
 * A spell that, on the server only, spawns banana prefabs around itself one after another until
 * the spell object is destroyed. Every spawnRate seconds it asynchronously spawns a random prefab
 * above the spell. The banana is launched outward and slightly upward along a direction that turns
 * by segment degrees with each spawn. An unreliable RPC makes every peer play the banana sound.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class WizardPropSpellBookSpell_Bananas : WizardPropSpellBookSpell
{
    private byte RPC_CLIENT_BANANA_SOUND;
    [SerializeField] private float minForce = 10f;
    [SerializeField] private float maxForce = 10f;
    [SerializeField] private float segment = 10f;
    [SerializeField] private float spawnRate = 0.2f;
    [SerializeField] private AssetReference[] bananaPrefabs;
    [SerializeField] [FMODUnity.EventRef] private string bananaOneshot;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_BANANA_SOUND = networkObject.RegisterRPC(ClientBananaSound,
            RPCValidateMask.Server);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        if (networkObject.IsServer())
        {
            StartCoroutine(Simulation());
        }
    }

    private IEnumerator Simulation()
    {
        float angle = 0f;
        // t holds the time of the last spawn; the loop checks it once per frame, so there is at
        // most one spawn per frame.
        float t = Time.time;

        while (true)
        {
            yield return null;
            if (Time.time - t >= spawnRate)
            {
                t = Time.time;
                // Random.Range with ints excludes the upper end; the empty-array check below skips
                // the spawn, but the angle still advances.
                int index = Random.Range(0, bananaPrefabs.Length);
                if (bananaPrefabs.Length != 0)
                {
                    NetworkPrefab.SpawnNetworkPrefab(bananaPrefabs[index],
                        (bb =>
                        {
                            if (bb)
                            {
                                // The spell can be destroyed before the spawn finishes; a banana
                                // that arrives after that is destroyed instead of launched.
                                if (this)
                                {
                                    networkObject.SendRPCUnreliable(RPC_CLIENT_BANANA_SOUND, RPCRecievers.All);
                                    // Decrease lifetime.
                                    BananaToPeel peel = bb.GetComponent<BananaToPeel>();
                                    if (peel)
                                    {
                                        peel.onServerBananaPeelSpawned += bananaPeel =>
                                        {
                                            if (bananaPeel)
                                            {
                                                VanishComponent.VanishAndDestroy(bananaPeel.gameObject, 30f);
                                            }
                                        };
                                    }

                                    Rigidbody rb = bb.GetComponent<Rigidbody>();
                                    if (rb)
                                    {
                                        // Example with the defaults: the angle advances 10 degrees
                                        // per spawn, so the direction completes a circle every 36
                                        // spawns, which is 7.2 seconds at a rate of 0.2. Adding
                                        // 0.5 to y tilts the launch upward. With both forces at
                                        // 10, the velocity change is exactly 10 times that vector,
                                        // regardless of mass.
                                        Vector3 direction =
                                            (Quaternion.AngleAxis(angle, transform.up) * transform.forward);
                                        direction.y += 0.5f;
                                        direction *= Random.Range(minForce, maxForce);
                                        rb.AddForce(direction, ForceMode.VelocityChange);
                                    }
                                }
                                else
                                {
                                    bb.networkObject.Destroy();
                                }
                            }
                        }),
                        transform.position + Vector3.up, Quaternion.identity, null, true, true, false, true);
                }

                angle += segment;
            }
        }
    }

    private void ClientBananaSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(bananaOneshot))
        {
            FMODUnity.RuntimeManager.PlayOneShot(bananaOneshot, transform.position);
        }
    }
}
