/*
 * A spell whose animation event spawns a ring of fire prefabs on the ground around it, on the
 * server only. Each fire runs a coroutine on itself that stops the fire after a random 30 to 60
 * seconds and then destroys its network object.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class WizardPropSpellBookSpell_Firestorm : WizardPropSpellBookSpell
{
    [SerializeField] private float fireRadiusMin = 3f;
    [SerializeField] private float fireRadiusMax = 10f;
    [SerializeField] private float amount = 5f;
    [SerializeField] private AssetReference[] firePrefabs;

    // Called by AnimationObjectEvents component from the model (asset).
    // ReSharper disable once UnusedMember.Local
    void AnimationEvent_SpawnFires()
    {
        if (networkObject == null || !networkObject.IsServer()) return;

        float angle = 0f;
        // Fires are spread evenly: with amount 5, delta is 72 and the angles are 72, 144, 216, 288
        // and 360; each distance is random between the min and max radius.
        float delta = 360f / amount;
        for (int i = 0; i < amount; ++i)
        {
            angle += delta;
            int layerMask = ~LayerMask.GetMask("Ragdoll", "Audio", "DynamicObject", "Vehicle");
            Vector3 pos = transform.position;
            Vector3 direction = (Quaternion.AngleAxis(angle, transform.up) * transform.forward);
            pos += direction * Random.Range(fireRadiusMin, fireRadiusMax);
            // The ray starts 1 unit above the sampled point and reaches 3 units down, so ground
            // from 1 above to 2 below is accepted; points with no ground in that span get no fire.
            if (Physics.Raycast(pos + Vector3.up, Vector3.down,
                    out RaycastHit hitInfo, 3f, layerMask, QueryTriggerInteraction.Ignore))
            {
                pos = hitInfo.point;
                if (firePrefabs != null && firePrefabs.Length != 0)
                {
                    int fireIndex = Random.Range(0, firePrefabs.Length);
                    // Aligns the fire with the ground normal and spins it by a random angle about
                    // that normal.
                    Quaternion rot = Quaternion.FromToRotation(Vector3.up, hitInfo.normal) *
                                     Quaternion.AngleAxis(Random.value * 360f,
                                         hitInfo.normal);
                    NetworkPrefab.SpawnNetworkPrefab(firePrefabs[fireIndex], x =>
                        {
                            if (x)
                            {
                                // The timer runs on the fire itself, so it keeps going after the
                                // spell is destroyed.
                                x.StartCoroutine(StopFireLater(x));
                            }
                        }, pos, rot, null, true, true, false, true
                    );
                }
            }
        }
    }

    private static IEnumerator StopFireLater(HawkNetworkBehaviour fire)
    {
        float seconds = Random.Range(30f, 60f);
        yield return new WaitForSeconds(seconds);
        if (fire)
        {
            BurningFlame flame = fire.GetComponent<BurningFlame>();
            if (flame)
            {
                flame.StopFire();
                flame.networkObject.Destroy(5f);
            }
        }
    }

    void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(transform.position, fireRadiusMin);
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, fireRadiusMax);
    }
}
