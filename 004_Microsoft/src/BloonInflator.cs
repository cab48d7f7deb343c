/*
 * Spawns a randomly chosen balloon prefab at a spawn point on the server, then has each peer that
 * gets the RPC grow it from nothing to full size before releasing it. The server places the object
 * through a DynamicObjectLimitSpawner, freezes its Rigidbody and broadcasts its network ID. Each
 * peer waits for that object to exist, raises onBloonSpawned and runs the inflate coroutine. The
 * bIsInflating flag blocks a new spawn until the current one finishes inflating or the spawn
 * places no object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using FMODUnity;

public class BloonInflator : HawkNetworking.HawkNetworkBehaviour
{
    private byte RPC_CLIENT_INFLAT;
    [SerializeField]
    private Transform inflatorSpawnPoint;
    [SerializeField]
    private HawkNetworking.HawkNetworkBehaviour[] bloonPrefabs;
    [SerializeField]
    private DynamicObjectLimitSpawner limitSpawner;
    /// <summary>
    /// Raised on each peer that handles the inflate RPC, just before inflation starts.
    /// </summary>
    public System.Action<BloonInflatorBloon> onBloonSpawned;
    [SerializeField, EventRef]
    private string inflatSound;
    [SerializeField]
    private SoundRoomData soundRoom;
    #region HawkNetworkBehaviour
    #region RegisterRPCs
    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_INFLAT = networkObject.RegisterRPC(ClientInflat);
    }
    #endregion
    #endregion

    public void ServerSpawnBloon()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        if(bloonPrefabs == null || bloonPrefabs.Length == 0) // no prefabs
        {
            return;
        }
        if(bIsInflating)
        {
            return;
        }

        // Random.Range with ints excludes the upper bound, so with three prefabs the index is 0, 1
        // or 2.
        int randomIndex = Random.Range(0, bloonPrefabs.Length);

        HawkNetworking.HawkNetworkBehaviour behavour = bloonPrefabs[randomIndex];
        if (behavour && limitSpawner)
        {
            bIsInflating = true;
            limitSpawner.ServerSpawn(behavour.gameObject, (placedObject) => {
                if(placedObject)
                {
                    BloonInflatorBloon bloon = placedObject.GetComponent<BloonInflatorBloon>();
                    if (bloon)
                    {
                        // Shifts the object back by the pivot's local offset converted to world
                        // space; for example, a pivot at local (0, 1, 0) on an unscaled, unrotated
                        // balloon moves it down one unit.
                        bloon.transform.position -= bloon.transform.TransformVector(bloon.GetInflatPivotTransform().localPosition);
                    }
                    Rigidbody rb = placedObject.GetComponent<Rigidbody>();
                    if (rb)
                    {
                        // Kept kinematic so it hangs in place while scaling; Inflat makes it
                        // dynamic again.
                        rb.isKinematic = true;
                    }
                    // Sent to All, including the server, whose own Inflat run is what clears
                    // bIsInflating.
                    networkObject.SendRPC(RPC_CLIENT_INFLAT, HawkNetworking.RPCRecievers.All, placedObject.networkObject.GetNetworkID());
                }
                else
                {
                    // No object was placed, so the flag is cleared here because Inflat will never
                    // run to do it.
                    bIsInflating = false;
                }
            }, inflatorSpawnPoint.position, inflatorSpawnPoint.rotation, null, true, true, false, true);
        }
        else
        {
            Debug.LogError("Bloon prefab is null");
        }
    }

    bool bIsInflating;
    IEnumerator Inflat(BloonInflatorBloon bloon)
    {

        Transform inflatPivot = bloon.GetInflatPivotTransform();
        inflatPivot.localScale = Vector3.zero;
        float timeStart = Time.time;
        float t = 0f;
        if (!string.IsNullOrEmpty(inflatSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, inflatSound, transform.position);
        }
        // t is elapsed seconds divided by 2, so growth takes about two seconds: after one second
        // the pivot is at half scale. Vector3.Lerp clamps t, so the final step with t above 1
        // still lands on full scale.
        while (t <= 1f)
        {
            yield return null;
            t = (Time.time - timeStart) / 2f;
            inflatPivot.localScale = Vector3.Lerp(Vector3.zero, Vector3.one, t);
        }
        yield return new WaitForSeconds(0.5f);
        Rigidbody rb = bloon.GetComponent<Rigidbody>();
        if (rb)
        {
            rb.isKinematic = false;
            rb.AddForce(Vector3.up, ForceMode.Impulse);
            rb.AddTorque(Vector3.one, ForceMode.Impulse);
        }

        bIsInflating = false;
    }

    #region RPCs
    void ClientInflat(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        // Inflation is accepted only when the host sent the RPC.
        if (!info.sender.IsHost)
        {
            return;
        }
        uint objectID = reader.ReadUInt32();
        if (gameObject.activeInHierarchy)
        {
            StartCoroutine(HawkNetworking.NetworkCoroutine.WaitUntillNetworkObjectAvaliable(objectID, (HawkNetworking.HawkNetworkBehaviour behavour) => {
            if (behavour)
                {
                    BloonInflatorBloon bloon = behavour.GetComponent<BloonInflatorBloon>();
                    if (bloon)
                    {
                        onBloonSpawned?.Invoke(bloon);
                        StartCoroutine(Inflat(bloon));
                    }
                }
            }));
        }
    }
    #endregion
}
