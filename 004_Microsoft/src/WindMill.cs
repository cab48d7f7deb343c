/*
 * Spins windmill blades in one of two modes, depending on whether the object's world chunk is
 * loaded. With the chunk loaded, transform sync is on and the server turns a rigidbody blade in
 * FixedUpdate. Otherwise sync is off and a coroutine turns a non-physics blade each frame. The
 * chunk load and unload callbacks swap the two blade objects and copy the rotation across, so the
 * blade does not jump.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(HawkTransformSync))]
public class WindMill : StaticObject
{
    [SerializeField]
    private float speed = 20; // Degrees per second

    [SerializeField]
    private Rigidbody bladeRigidbody;

    [SerializeField]
    private Transform bladeNonPhysics;

    private Vector2Int chunkPosition;
    private HawkTransformSync transformSync;

    private bool bUsePhysics = false;

    private Coroutine updateCoroutine;

    /// <summary>
    /// Set only after a successful Initalize, so the chunk callbacks are registered once.
    /// </summary>
    private bool bInitalize = false;

    protected override void Start()
    {
        base.Start();
        // Called from both Start and NetworkStart. Whichever call succeeds first does the work,
        // and the flag makes later calls return.
        Initalize();
    }

    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        Initalize();
    }

    private void Initalize()
    {
        if(bInitalize)
        {
            return;
        }

        // Returns before setting the flag, so a call made before networking exists, or while the
        // object is inactive, is retried by the next caller.
        if(networkObject == null || !gameObject.activeInHierarchy)
        {
            return;
        }

        transformSync = GetComponent<HawkTransformSync>();
        chunkPosition = WorldManager.WorldToChunkSpace(transform.position);

        if(UnitySingleton<WorldManager>.Instance)
        {
            WorldManager.Instance.AddOnSceneChunkLoadedCallback(chunkPosition, OnChunkLoaded);
            WorldManager.Instance.AddOnSceneChunkUnloadedCallback(chunkPosition, OnChunkUnloaded);

            // Applies the chunk's current state right away rather than waiting for a callback.
            if (WorldManager.Instance.IsChunkLoaded(chunkPosition))
            {
                OnChunkLoaded(chunkPosition);
            }
            else
            {
                OnChunkUnloaded(chunkPosition);
            }
        }
        else
        {
            // Without a WorldManager the chunk is treated as loaded, and physics mode is used.
            OnChunkLoaded(chunkPosition);
        }

        bInitalize = true;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (WorldManager.InstanceExists)
        {
            WorldManager.Instance.RemoveOnSceneChunkLoadedCallback(chunkPosition, OnChunkLoaded);
            WorldManager.Instance.RemoveOnSceneChunkUnloadedCallback(chunkPosition, OnChunkUnloaded);
        }
    }

    private void FixedUpdate()
    {
        if (!bUsePhysics)
        {
            return;
        }

        if(networkObject == null)
        {
            return;
        }

        bool bServer = networkObject.IsServer();
        if (bServer)
        {
            Quaternion rotation = bladeRigidbody.rotation;
            // Only the server turns the rigidbody, about its local forward axis. Example: a speed
            // of 20 and a 0.02 s fixed step give 0.4 degrees per step.
            rotation *= Quaternion.AngleAxis(Time.fixedDeltaTime * speed, Vector3.forward);

            bladeRigidbody.MoveRotation(rotation);
        }
    }

    private IEnumerator UpdateCoroutine()
    {
        while(true)
        {
            yield return null;
            Quaternion rotation = bladeNonPhysics.rotation;
            // Same rotation as the physics path, but scaled by the frame time instead of the fixed
            // step.
            rotation *= Quaternion.AngleAxis(Time.deltaTime * speed, Vector3.forward);
            bladeNonPhysics.rotation = rotation;
        }
    }

    private void OnChunkLoaded(Vector2Int chunk)
    {
        if(chunkPosition == chunk)
        {
            if(transformSync)
            {
                transformSync.SetSyncEnabled(true);
            }

            bUsePhysics = true;
            
            if(bladeRigidbody && bladeNonPhysics)
            {
                // Copies the visual blade's rotation onto the physics blade before swapping them,
                // so the hand-over shows no jump.
                bladeRigidbody.transform.rotation = bladeNonPhysics.transform.rotation;
                bladeRigidbody.gameObject.SetActive(true);
                bladeNonPhysics.gameObject.SetActive(false);
            }

            if(updateCoroutine != null)
            {
                StopCoroutine(updateCoroutine);
                updateCoroutine = null;
            }
        }
    }

    private void OnChunkUnloaded(Vector2Int chunk)
    {
        if (chunkPosition == chunk)
        {
            if (transformSync)
            {
                transformSync.SetSyncEnabled(false);
            }

            bUsePhysics = false;

            if (bladeRigidbody && bladeNonPhysics)
            {
                bladeNonPhysics.transform.rotation = bladeRigidbody.transform.rotation;
                bladeRigidbody.gameObject.SetActive(false);
                bladeNonPhysics.gameObject.SetActive(true);
            }

            // This guard keeps a repeated unload from starting a second spinning coroutine.
            if(updateCoroutine == null)
            {
                updateCoroutine = StartCoroutine(UpdateCoroutine());
            }
        }
    }
}
