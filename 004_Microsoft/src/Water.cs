/*
 * Marks a body of water and plays its splashes across the network. In play mode, `Awake` can build
 * a child trigger box sized from a mesh, the water depth and the object scale, and add a flat data
 * provider if none is found. `Start` and `OnDestroy` register and unregister the water with the
 * manager. Splashes start only on the server, which plays one locally, throttles them, and sends
 * the position, impact and prefab index so other peers play the same effect. It rejects grabbing
 * and offers its anchor, depth flag and data asset to callers.
 */
using HawkNetworking;
using ModWobblyLife;
using PELLANOR.DWP2.WaterData;
using UnityEngine;

[DisallowMultipleComponent]
[ExecuteInEditMode]
public class Water : HawkNetworkBehaviour, IGrabInteract, IModGrabbable
{
    /// <summary>
    /// Seconds that must pass between server splashes, so rapid hits do not flood the network.
    /// </summary>
    private const float MinSplashDelay = 0.3f;

    [SerializeField, Tooltip("Used for the auto box collider")] private Mesh colliderMesh;
    [SerializeField] private bool bAutoBoxCollider = true;
    [SerializeField] private float waterDepth = 5.0f;
    [SerializeField] private Transform waterAnchorTransform;
    [SerializeField] private bool bIsDeep = true;
    [SerializeField] private WaterDataScriptableObject waterDataScriptableObject;

    /// <summary>
    /// RPC id assigned in `RegisterRPCs`; it must be set before `PlaySplash` sends.
    /// </summary>
    private byte RPC_CLIENT_PLAY_SPLASH;

    private float splashTime;
    private WaterTrigger waterTrigger;

    protected override void Awake()
    {
        base.Awake();

        // Only built in play mode, since the component also runs in the editor.
        if (bAutoBoxCollider && Application.isPlaying && colliderMesh != null)
        {
            // Create new collider

            Bounds meshBounds = colliderMesh.bounds;
            // The box centre is lowered by half the depth, so the box runs from the mesh centre
            // down to `waterDepth` below it; a depth of 5 puts the centre 2.5 lower.
            Vector3 boxCenter = meshBounds.center - Vector3.up * waterDepth * 0.5f;
            // Horizontal size is the mesh size times the object scale, and the depth is added in
            // height. For example, a mesh of (10, 0, 10) at scale (2, 1, 2) with depth 5 gives a
            // box of (20, 5, 20).
            Vector3 boxSize = Vector3.Scale(meshBounds.size, transform.localScale) + Vector3.up * waterDepth;
            Vector3 scale = transform.localScale;
            // The child gets the inverse scale so it cancels the parent's scale and the box size
            // above stays in unscaled units; scale (2, 1, 2) gives a child scale of (0.5, 1, 0.5).
            scale.x = 1.0f / scale.x;
            scale.y = 1.0f / scale.y;
            scale.z = 1.0f / scale.z;

            GameObject childWaterTriggerCollider = new GameObject("WaterTrigger");
            childWaterTriggerCollider.transform.parent = transform;
            childWaterTriggerCollider.layer = gameObject.layer;
            childWaterTriggerCollider.transform.localPosition = Vector3.zero;
            childWaterTriggerCollider.transform.localRotation = Quaternion.identity;
            childWaterTriggerCollider.transform.localScale = scale;

            childWaterTriggerCollider.AddComponent<WaterTrigger>();

            BoxCollider boxCollider = childWaterTriggerCollider.AddComponent<BoxCollider>();
            boxCollider.center = boxCenter;
            boxCollider.size = boxSize;
            boxCollider.isTrigger = true;

            // A flat provider is added only when the lookup returns none, so an existing provider
            // is kept.
            if (childWaterTriggerCollider.GetComponentElseParent<WaterDataProvider>() == null)
                childWaterTriggerCollider.AddComponent<FlatWaterDataProvider>();
        }

        // Without an assigned anchor, the water's own transform sets the surface height.
        if (!waterAnchorTransform)
            waterAnchorTransform = transform;

        // Finds either the auto-built trigger or one set up by hand; it may stay null, which
        // `RemoveFromWater` allows for.
        waterTrigger = GetComponentInChildren<WaterTrigger>();
    }

    protected override void Start()
    {
        base.Start();

        if (Application.isPlaying)
            WaterManager.Instance.Assign(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Checks that the manager still exists, since it may already be gone while objects are
        // destroyed.
        if (Application.isPlaying && WaterManager.InstanceExists)
            WaterManager.GetRawInstance().Unassign(this);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_SPLASH = networkObject.RegisterRPC(ClientPlaySplash);
    }

    public void PlaySplash(Vector3 point, float impact, bool bIsBoat = false)
    {
        if (!waterDataScriptableObject)
            return;

        BaseParticle[] particlePrefabs = waterDataScriptableObject.GetSplashParticlePrefabs();

        // Only the server starts splashes, and only if the data asset has prefabs.
        if (networkObject != null && networkObject.IsServer() && particlePrefabs.Length > 0)
        {
            if ((Time.time - splashTime) >= MinSplashDelay)
            {
                splashTime = Time.time;

                // Only x and z are kept; each peer takes the height from its own anchor.
                Vector2 pos = new Vector2(point.x, point.z);
                // The index, not the prefab, goes over the network, so every peer must have the
                // same prefab list.
                byte prefabIndex = (byte)Random.Range(0, particlePrefabs.Length);
                PlaySplash_Internal(pos, impact, particlePrefabs[prefabIndex], bIsBoat);
                // The server has already played the splash locally before sending the RPC to
                // the others.
                networkObject.SendRPCUnreliable(RPC_CLIENT_PLAY_SPLASH, RPCRecievers.Others, pos, impact, prefabIndex, bIsBoat);
            }
        }
    }

    private void PlaySplash_Internal(Vector2 point, float impact, BaseParticle prefab, bool bIsBoat)
    {
        Transform waterAnchorTransform = GetWaterAnchorTransform();
        Vector3 position = new Vector3(point.x, waterAnchorTransform.position.y, point.y);

        // Impact is divided by 15 and clamped: 30 gives scale 2, 3 is raised to 0.5, and 200 is
        // capped at 10. The same value, times 10, drives the impact parameter.
        impact = Mathf.Clamp(impact / 15f, 0.5f, 10f);
        BaseParticle particleInstance = ParticleManager.Instance.Pop(prefab, SoundRoom.None);
        particleInstance.transform.SetPositionAndRotation(position, Quaternion.identity);
        particleInstance.transform.localScale = Vector3.one * impact;
        // The callback sets its parameters only on a valid instance; `Convert.ToSingle` turns the
        // boat flag into 1 or 0.
        particleInstance.Play(x =>
        {
            if (x.isValid())
            {
                x.setParameterByName("ImpactVelocity", impact * 10.0f);
                x.setParameterByName("IsBoat", System.Convert.ToSingle(bIsBoat));
            }
        });

        // The instance goes back to the particle manager right after it starts playing.
        ParticleManager.Instance.Push(prefab, particleInstance);
    }

    public void RemoveFromWater(IWaterInteract waterInteract)
    {
        if (waterTrigger)
            waterTrigger.RemoveFromWater(waterInteract);
    }
    
    /// <summary>
    /// Grab callbacks do nothing; `IsGrabbable` returns false.
    /// </summary>
    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint) { }
    
    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint) { }

    private void ClientPlaySplash(HawkNetReader reader, HawkRPCInfo info)
    {
        // Fields are read in the same order the server writes them: position, impact, prefab
        // index, boat flag.
        Vector2 splashPos = reader.ReadVector2();
        float impact = reader.ReadSingle();
        byte prefabIndex = reader.ReadByte();
        bool bIsBoat = reader.ReadBoolean();
        if (waterDataScriptableObject)
        {
            BaseParticle[] splashPrefabs = waterDataScriptableObject.GetSplashParticlePrefabs();
            // The index is bounds-checked because this peer's prefab list may be shorter than the
            // server's.
            if (splashPrefabs.Length > prefabIndex)
                PlaySplash_Internal(splashPos, impact, splashPrefabs[prefabIndex], bIsBoat);
        }
    }

    public bool IsGrabbable()
    {
        return false;
    }

    public Transform GetWaterAnchorTransform()
    {
        return waterAnchorTransform;
    }

    public bool IsDeep()
    {
        return bIsDeep;
    }

    public WaterDataScriptableObject GetWaterDataScriptableObject()
    {
        return waterDataScriptableObject;
    }

    /// <summary>
    /// Returns null when no data asset is assigned.
    /// </summary>
    public PostProcessingProfileData GetPostProcessing()
    {
        if (!waterDataScriptableObject)
            return null;

        return waterDataScriptableObject.GetPostProcessingData();
    }

    /// <summary>
    /// Draws the same box that `Awake` builds, as a unit cube scaled by the box size. It also draws
    /// a line from the anchor down by the water depth.
    /// </summary>
    private void OnDrawGizmos()
    {
        if (bAutoBoxCollider && colliderMesh)
        {
            Gizmos.color = Color.green;
            Bounds meshBounds = colliderMesh.bounds;
            Vector3 boxCenter = meshBounds.center - Vector3.up * waterDepth * 0.5f;
            Vector3 boxSize = Vector3.Scale(meshBounds.size, transform.localScale) + Vector3.up * waterDepth;
            Gizmos.matrix = Matrix4x4.TRS(transform.position + boxCenter, transform.rotation, boxSize);
            Gizmos.DrawWireCube(Vector3.zero, Vector3.one);
            Gizmos.matrix = Matrix4x4.identity;
        }

        if (waterAnchorTransform)
        {
            Gizmos.color = Color.magenta;
            Gizmos.DrawLine(waterAnchorTransform.position, waterAnchorTransform.position - transform.up * waterDepth);
        }
    }
}
