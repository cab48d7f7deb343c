/*
 * Replaces a dynamic object with its broken version when it is hit hard enough or exploded. Break
 * runs on the server only. It spawns the destructable prefab at this object's pose, copies this
 * body's velocity to the new rigidbodies, may spawn a random extra prefab, sends the new network
 * ID to the other peers and destroys this object two seconds later. Those peers wait for the new
 * object, play the break sound, line its pieces up with this object and hide this one.
 */
using FMODUnity;
using ModWobblyLife;
using HawkNetworking;
using System;
using UnityEngine;

[RequireComponent(typeof(DynamicObject))]
[DisallowMultipleComponent]
public class DestructableDynamicObject : HawkNetworkSubBehaviour, IExplode, IModExplode
{
    [SerializeField] private float breakForce = 10.0f;
    [SerializeField] private GameObject destructableVersionPrefab;
    [SerializeField] private GameObject[] randomObjectPrefabs;
    [Range(0.0f, 1.0f)]
    [SerializeField] private float spawnObjectPercentage;
    [SerializeField] private Transform spawnPointTransform;
    [SerializeField, EventRef] private string brakeSound = "event:/Impacts/Impacts_VaseSmash";

    private byte RPC_CLIENT_REPLACE;
    /// <summary>
    /// Set on the first accepted break, so later collisions or explosions cannot spawn a second
    /// broken version.
    /// </summary>
    private bool bReplaced;
    public Action<DestructableDynamicObject> onDestructed;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_REPLACE = networkObject.RegisterRPC(ClientReplace);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        var dynObject = GetComponent<WorldDynamicObject>();
        if (dynObject)
            dynObject.onReplacement += OnReplacement;
    }

    private void OnReplacement(HawkNetworkObject replacementObject)
    {
        // Passes the random spawn settings to the object that replaces this one, so the
        // replacement keeps the same drop chance and list.
        if (replacementObject.GetNetworkBehaviour())
        {
            var destruct = replacementObject.GetNetworkBehaviour().GetComponent<DestructableDynamicObject>();
            if (destruct)
            {
                destruct.randomObjectPrefabs = randomObjectPrefabs;
                destruct.spawnObjectPercentage = spawnObjectPercentage;
            }
        }
    }

    private void SpawnRandomPrefab()
    {
        // Random.value can return 0, so without this early return a percentage of 0 could still
        // spawn. With it, 0 means never.
        if (spawnObjectPercentage <= 0.0f)
            return;

        // A prefab spawns when the roll is at or below the percentage, so with 0.25 about one
        // break in four spawns an extra prefab.
        if (UnityEngine.Random.value > spawnObjectPercentage)
            return;

        if (randomObjectPrefabs == null || randomObjectPrefabs.Length <= 0)
            return;

        var randomObjectPrefab = randomObjectPrefabs[UnityEngine.Random.Range(0, randomObjectPrefabs.Length)];
        if (!randomObjectPrefab)
            return;

        if (!spawnPointTransform)
            spawnPointTransform = this.transform;

        NetworkPrefab.SpawnNetworkPrefab(randomObjectPrefab, null, spawnPointTransform.position, spawnPointTransform.rotation, null, true, false, false, true);
    }

    public void Break(System.Action<HawkNetworkBehaviour> onSpawnedInstance = null)
    {
        // Refused breaks still invoke the callback with null. Inactive objects are refused because
        // peers hide this object once it has been replaced.
        if (bReplaced ||
            networkObject == null ||
            !networkObject.IsServer() ||
            !gameObject.activeSelf)
        {
            onSpawnedInstance?.Invoke(null);
            return;
        }

        bReplaced = true;

        NetworkPrefab.SpawnNetworkPrefab(destructableVersionPrefab, (networkBehaviours) =>
        {
            if (networkBehaviours)
            {
                SpawnRandomPrefab();

                // Every rigidbody in the broken version takes this body's linear and angular
                // velocity, so the pieces keep moving the way the whole object was moving.
                Rigidbody[] newRigidBodies = networkBehaviours.GetComponentsInChildren<Rigidbody>();
                Rigidbody currentRigidBody = GetComponent<Rigidbody>();
                if (currentRigidBody)
                {
                    for (int i = 0; i < newRigidBodies.Length; i++)
                    {
                        Rigidbody currentNewRigidBody = newRigidBodies[i];
                        if (currentNewRigidBody)
                        {
                            currentNewRigidBody.velocity = currentRigidBody.velocity;
                            currentNewRigidBody.angularVelocity = currentRigidBody.angularVelocity;
                        }
                    }
                }

                // Only the other peers get this RPC; the server's own copy is removed by the
                // delayed destroy instead of being hidden.
                networkObject.SendRPC(RPC_CLIENT_REPLACE, RPCRecievers.Others, networkBehaviours.networkObject.GetNetworkID());
                networkObject.Destroy(2.0f);
            }

            onSpawnedInstance?.Invoke(networkBehaviours);
        }, transform.position, transform.rotation, null, true, true, false, true);
    }

    private void OnCollisionEnter(Collision collision)
    {
        // relativeVelocity ignores mass: with breakForce 10, a 12 m/s impact breaks the object and
        // an 8 m/s impact does not.
        if (collision.relativeVelocity.magnitude >= breakForce)
            Break();
    }

    public void Explode(ExplodeData data)
    {
        // Breaks first and then passes the explosion to every IExplode in the spawned pieces.
        Break((networkBehaviour) =>
        {
            if (networkBehaviour)
            {
                var explodes = networkBehaviour.GetComponentsInChildren<IExplode>();
                foreach (var explode in explodes)
                    explode.Explode(data);
            }
        });
    }

    private void ClientReplace(HawkNetReader reader, HawkRPCInfo info)
    {
        uint networkID = reader.ReadUInt32();

        // Captured before waiting, so the pieces are placed relative to where this object stood
        // when the RPC arrived.
        Vector3 transformPosition = transform.position;
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkID, (x) =>
        {
            if (!string.IsNullOrEmpty(brakeSound))
                RuntimeManager.PlayOneShot(brakeSound, transform.position);

            Rigidbody[] rigidBodies = x.GetComponentsInChildren<Rigidbody>();
            for (int i = 0; i < rigidBodies.Length; i++)
            {
                // Each piece keeps its offset from the new root. A piece 1 m above the root, with
                // this object at (10, 0, 5), lands at (10, 1, 5).
                Vector3 localOffset = rigidBodies[i].position - x.transform.position;
                rigidBodies[i].position = transformPosition + localOffset;
            }

            gameObject.SetActive(false);
            onDestructed?.Invoke(this);
        }));
    }
}
