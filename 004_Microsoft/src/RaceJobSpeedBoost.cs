/*
 * Boost pad for racing vehicles. A non-trigger collider whose parent vehicle has a driver on the
 * parent race job, or any driver when bOverrideJob is set, is pushed along the pad's forward axis.
 * The boost sound plays where the trigger fired and, from the server, is broadcast so clients play
 * it too; the trigger path limits it with a 0.5 second cooldown. Update animates a shader value on
 * each renderer, and the component is enabled only while its world chunk is loaded.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class RaceJobSpeedBoost : HawkNetworking.HawkNetworkBehaviour
{
    [SerializeField] MeshRenderer[] meshRenderers;
    [SerializeField] float animationSpeed = 1.0f;
    [SerializeField] float speedBoost = 30f;
    private static readonly int ColorLerpID = Shader.PropertyToID("_ColorLerp");
    private MaterialPropertyBlock[] propertyBlocks;
    private float time;
    [SerializeField] bool bOverrideJob;
    [SerializeField] [FMODUnity.EventRef] string speedBoostSound = "event:/UI/UI_Racing_Boost";
    byte RPC_CLIENT_SPEED_BOOST;
    float lastBoostSoundTime;
    RaceJobMission raceJobMission;
    Vector2Int chunkPos;
    const float SpeedBoostSoundCooldown = 0.5f;
    protected override void Awake()
    {
        base.Awake();

        // One property block per renderer, with matching indices, so Update can set values without
        // changing shared materials.
        propertyBlocks = new MaterialPropertyBlock[meshRenderers.Length];

        for (int i = 0; i < propertyBlocks.Length; i++)
        {
            propertyBlocks[i] = new MaterialPropertyBlock();
        }
        raceJobMission = GetComponentInParent<RaceJobMission>();

        // The chunk is computed once from the spawn position, and the same value is used to remove
        // the callbacks in OnDestroy.
        chunkPos = WorldManager.WorldToChunkSpace(transform.position);
        if (UnitySingleton<WorldManager>.Instance)
        {
            // Enabled state follows chunk loading, which stops Update's animation while the chunk
            // is unloaded.
            enabled = UnitySingleton<WorldManager>.GetRawInstance().IsChunkLoaded(chunkPos);
            UnitySingleton<WorldManager>.GetRawInstance().AddOnSceneChunkLoadedCallback(chunkPos, OnChunkLoaded);
            UnitySingleton<WorldManager>.GetRawInstance().AddOnSceneChunkUnloadedCallback(chunkPos, OnChunkUnloaded);
        }
    }
    void OnChunkLoaded(Vector2Int chunk)
    {
        enabled = true;
    }
    void OnChunkUnloaded(Vector2Int chunk)
    {
        enabled = false;
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (UnitySingleton<WorldManager>.InstanceExists)
        {
            UnitySingleton<WorldManager>.GetRawInstance().RemoveOnSceneChunkLoadedCallback(chunkPos, OnChunkLoaded);
            UnitySingleton<WorldManager>.GetRawInstance().RemoveOnSceneChunkUnloadedCallback(chunkPos, OnChunkUnloaded);
        }
    }
    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SPEED_BOOST = networkObject.RegisterRPC(ClientSpeedBoost);
    }
    void Update()
    {
        for (int i = 0; i < meshRenderers.Length; i++)
        {
            var mr = meshRenderers[i];
            var propBlock = propertyBlocks[i];
            if (mr && propBlock != null)
            {
                time += Time.deltaTime * animationSpeed;

                // Subtracting the renderer index offsets each renderer's phase, so the renderers
                // animate out of step.
                propBlock.SetFloat(ColorLerpID, (Mathf.Sin(time - i) * 2f) / 2f);
                mr.SetPropertyBlock(propBlock);
            }
        }
    }
    void PlaySpeedBoostSound()
    {
        FMODUnity.RuntimeManager.PlayOneShot(speedBoostSound, transform.position);

        // Only the server broadcasts, so clients replaying the sound do not send it again.
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SPEED_BOOST, HawkNetworking.RPCRecievers.All);
        }
    }
    private void OnTriggerEnter(Collider other)
    {
        // Trigger colliders are ignored, so only solid vehicle colliders cause a boost.
        if (other.isTrigger)
        {
            return;
        }

        var vehicle = other.GetComponentInParent<PlayerVehicle>();
        if (vehicle && vehicle.GetDriverPlayerController())
        {
            if (bOverrideJob || (raceJobMission && raceJobMission.IsControllerOnJob(vehicle.GetDriverPlayerController())))
            {
                if (vehicle.TryGetComponent(out PlayerVehicleMovement movement))
                {
                    movement.Boost(transform.forward * speedBoost);
                    // The cooldown is per pad, so several vehicles hitting it together play one
                    // sound.
                    if (Time.time - lastBoostSoundTime >= SpeedBoostSoundCooldown)
                    {
                        lastBoostSoundTime = Time.time;
                        PlaySpeedBoostSound();
                    }
                }
            }
        }
    }
    private void ClientSpeedBoost(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        // The server played the sound before broadcasting, so it skips its own RPC.
        if (networkObject.IsServer())
        {
            return;
        }
        PlaySpeedBoostSound();
    }
}
