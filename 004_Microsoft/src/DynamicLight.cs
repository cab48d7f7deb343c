/*
 * Ties a Light to a DynamicLightChunk so that DynamicLightManager can switch it on only while a
 * nearby camera renders. Awake turns the light off for baked lights and for unbaked lights under a
 * WorldDynamicObject. Those unbaked lights join the chunk at their position and move to a new
 * chunk each time the object reports a chunk change or is re-enabled. Baked lights are not
 * registered with a chunk here.
 */
using UnityEngine;
using HawkNetworking;

[RequireComponent(typeof(Light))]
[DisallowMultipleComponent]
public class DynamicLight : MonoBehaviour
{
    [SerializeField, HawkReadOnly]
    bool bBaked = true;
    [SerializeField]
    bool bAllowBaking = true;

    [SerializeField, HawkReadOnly]
    private DynamicLightChunk bakedChunk = null;

    Light light = null;

    bool bDestroyed = false;

    DynamicLightChunk currentChunk;
    WorldDynamicObject worldDynamicObject;

    bool bAwake = false;

    bool bChangeChunkRuntime = false;

    void Awake()
    {
        light = GetComponent<Light>();

        bAwake = true;

        if (bBaked == false)
        {
            // Only lights under a WorldDynamicObject get runtime chunk tracking; an unbaked light
            // without one is left untouched and joins no chunk.
            worldDynamicObject = gameObject.GetComponentElseParent<WorldDynamicObject>();
            if (worldDynamicObject)
            {
                SetLightEnabled(false);
                worldDynamicObject.onChangedChunkPosition += OnChangedChunkPosition;
                UpdateChunk();

                if (UnitySingleton<DynamicLightManager>.GetRawInstance())
                {
                    UnitySingleton<DynamicLightManager>.GetRawInstance().ForceUpdateChunks();
                }

                // Lets OnEnable register the light again on each re-enable; OnEnable also runs
                // right after this Awake.
                bChangeChunkRuntime = true;
            }
        }
        else
        {
            SetLightEnabled(false);
        }
    }

    void OnEnable()
    {
        if (bChangeChunkRuntime)
        {
            UpdateChunk();
        }
    }

    private void OnDestroy()
    {
        bDestroyed = true;
    }

    void OnValidate()
    {
        if (!bakedChunk)
            bBaked = false;
    }

    void OnChangedChunkPosition(WorldDynamicObject worldDynamicObject, Vector2Int previousChunkPosition, Vector2Int newChunkPosition)
    {
        UpdateChunk();
    }

    void UpdateChunk()
    {
        if (bDestroyed)
            return;

        var chunk_pos = WorldManager.WorldToChunkSpace(transform.position, DynamicLightChunk.ChunkSize);

        // Leaving the old chunk first keeps the light listed in one chunk at a time; it stays off
        // until that chunk's Show turns it on.
        if (currentChunk)
        {
            currentChunk.RemoveLight(this);
            SetLightEnabled(false);
            currentChunk = null;
        }

        currentChunk = UnitySingleton<DynamicLightManager>.Instance.GetOrCreateChunk(chunk_pos);

        if (currentChunk)
        {
            currentChunk.AddLight(this);

            UnitySingleton<DynamicLightManager>.GetRawInstance().ForceUpdateChunks();
        }
        else
        {
            Debug.LogError("Light Chunk is null");
        }
    }

    public void SetLightEnabled(bool bEnabled)
    {
        // light is fetched in Awake, so calls that arrive before it are ignored.
        if (bAwake)
            light.enabled = bEnabled;
    }

    public bool IsDestroyed()
    {
        return bDestroyed;
    }

    public bool IsBakingAllowed()
    {
        // Baking is refused for any light under a WorldDynamicObject, whose chunk can change at
        // runtime.
        return bAllowBaking == true && gameObject.GetComponentElseParent<WorldDynamicObject>() == false;
    }
}
