/*
 * Decides where fish are and when they bite. SampleArea projects a world point through a baked
 * view-projection matrix into a baked texture, and the pixel colour becomes a key that picks a
 * fish area. StartAwaitCatchable registers a request under a caller handle and starts one
 * coroutine shared by all requests. Each frame the coroutine moves every request through a cycle:
 * after a random wait a fish from its area bites, and if the request is not stopped within
 * FishMissTime, onMissed is called and the wait starts again. StopAwaitCatchable removes requests
 * by handle and stops the coroutine once none remain.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

/// <summary>
/// State for one waiting request. timeSinceEvent holds the Time.time of the last bite, miss or
/// refresh, not an elapsed duration.
/// </summary>
public class FishingAwaitingCatchable
{
    public delegate void OnFishCatchable(FishAreaScriptableObject fishArea, FishCatchableScriptableObject catchable);

    public object handle;
    public OnFishCatchable onCatchable;
    public System.Action onMissed;
    public FishAreaScriptableObject fishArea;
    public float timeSinceEvent = 0f, secondsTillNextFind;
    public bool bFoundCatchable = false;

    public FishingAwaitingCatchable(object handle, FishAreaScriptableObject fishArea, OnFishCatchable onCatchable, System.Action onMissed)
    {
        this.handle = handle;
        this.fishArea = fishArea;
        this.onCatchable = onCatchable;
        this.onMissed = onMissed;

        RefreshSecondsTillNextFind();
    }

    public void RefreshSecondsTillNextFind()
    {
        timeSinceEvent = Time.time;
        // Picks a wait between 3 and 12 seconds before the next bite.
        secondsTillNextFind = Random.Range(3f, 12f);
    }
}

[UnitySingletonAttribute(new UnitySingletonAttribute.Type[] { UnitySingletonAttribute.Type.ExistsInScene, UnitySingletonAttribute.Type.CreateOnNewGameObject }, true, "", false, true)]
public class FishingSystem : UnitySingleton<FishingSystem>
{
    // Seconds a bite stays open before it counts as missed.
    const float FishMissTime = 3f;

    [SerializeField, HideInInspector] Texture2D bakedTexture;
    [SerializeField, HideInInspector] Matrix4x4 vpMatrix;
    [SerializeField, HideInInspector] float nearClipPlaneBaked, farClipPlaneBaked;

    [SerializeField] int textureSize = 1024;
    [SerializeField] float orthoSize = 1000, height = 1000, distance = 2000;
    [SerializeField] FishAreaScriptableObject defaultFishArea;
    [SerializeField] FishAreaScriptableObject[] fishAreas;

    List<FishingAwaitingCatchable> awaitingCatchables = new List<FishingAwaitingCatchable>();
    Coroutine awaitingCatchableCoroutine = null;

    // In play mode, appends defaultFishArea to fishAreas when it is missing. This lets the colour
    // lookup in SampleArea match it like any other area.
    protected override void Awake()
    {
        base.Awake();

        //Add to fish area list if it doesn't exist 
        if (Application.isPlaying && defaultFishArea && fishAreas != null)
        {
            if (System.Array.IndexOf(fishAreas, defaultFishArea) == -1)
            {
                System.Array.Resize(ref fishAreas, fishAreas.Length + 1);

                fishAreas[fishAreas.Length - 1] = defaultFishArea;
            }
        }
    }

    // The handle is the key StopAwaitCatchable removes by, compared by reference. The sampled
    // point is not used here.
    public void StartAwaitCatchable(object handle, Vector3 point, FishingAwaitingCatchable.OnFishCatchable onCatchable, System.Action onMissed)
    {
        FishAreaScriptableObject fishArea = SampleArea(point, out Vector3 sampledPoint);

        FishingAwaitingCatchable fishingAwaitingCatchable = new FishingAwaitingCatchable(handle,
            fishArea, onCatchable, onMissed);

        awaitingCatchables.Add(fishingAwaitingCatchable);

        if (awaitingCatchableCoroutine == null)
        {
            awaitingCatchableCoroutine = StartCoroutine(UpdateAwaitCatchables());
        }

        // With no area, onMissed fires at once. The entry stays registered, but it can never find
        // a fish because UpdateAwaitCatchable needs an area.
        if (!fishArea)
        {
            onMissed?.Invoke();
        }
    }

    public void StopAwaitCatchable(object handle)
    {
        // Removes every entry registered under this handle, so registering the same handle twice
        // and stopping once clears both.
        awaitingCatchables.RemoveAll((x) => { return x.handle == handle; });

        if (awaitingCatchables.Count == 0 && awaitingCatchableCoroutine != null)
        {
            StopCoroutine(awaitingCatchableCoroutine);

            awaitingCatchableCoroutine = null;
        }
    }

    IEnumerator UpdateAwaitCatchables()
    {
        while (awaitingCatchables.Count > 0)
        {
            // Yields first, so a request is checked no sooner than the frame after it is added.
            yield return null;

            float currentTime = Time.time;

            for (int i = 0; i < awaitingCatchables.Count; i++)
            {
                UpdateAwaitCatchable(currentTime, awaitingCatchables[i]);
            }
        }
    }

    // Example: a request refreshed at t=10 with a 5 s wait picks a fish at t=15, calls onCatchable
    // and draws a new wait, say 7 s. If it is not stopped by t=18, onMissed fires, and the next
    // bite can come at t=25. If the area returns no fish, only the timer restarts.
    void UpdateAwaitCatchable(float currentTime, FishingAwaitingCatchable catchable)
    {
        if (catchable.bFoundCatchable)
        {
            if (currentTime - catchable.timeSinceEvent >= FishMissTime)
            {
                catchable.timeSinceEvent = currentTime;
                catchable.bFoundCatchable = false;

                catchable.onMissed?.Invoke();
            }
        }
        else
        {
            if (currentTime - catchable.timeSinceEvent >= catchable.secondsTillNextFind)
            {
                catchable.RefreshSecondsTillNextFind();

                FishCatchableScriptableObject fishCatchable = null;

                if (catchable != null && catchable.fishArea)
                {
                    fishCatchable = catchable.fishArea.GetRandomFishCatchable();
                }

                if (fishCatchable != null)
                {
                    catchable.onCatchable?.Invoke(catchable.fishArea, fishCatchable);

                    catchable.bFoundCatchable = true;
                }
            }
        }
    }

    #region Sampling Fishing Area
    // Height is ignored: the point is moved to y=0 before projecting, so only the horizontal
    // position picks the area.
    public FishAreaScriptableObject SampleArea(Vector3 worldPosition, out Vector3 sampledPosition)
    {
        worldPosition.y = 0;

        sampledPosition = worldPosition;

        Vector4 clipSpace = vpMatrix.MultiplyPoint(worldPosition);

        if (clipSpace.w == -1)
        {
            return defaultFishArea;
        }

        // Maps normalised coordinates -1..1 to pixels 0..textureSize; with 1024, x=0 gives 512.
        // Values below the texture clamp to pixel 0 and are still sampled. Values at or past the
        // far edge clamp to textureSize, fail the bounds test and return defaultFishArea.
        clipSpace.x = (clipSpace.x * 0.5f + 0.5f) * textureSize;
        clipSpace.y = (clipSpace.y * 0.5f + 0.5f) * textureSize;

        Vector2 r = new Vector2(clipSpace.x, clipSpace.y);
        Vector2Int tr = new Vector2Int((int)r.x, (int)r.y);

        tr.x = Mathf.Clamp(tr.x, 0, textureSize);
        tr.y = Mathf.Clamp(tr.y, 0, textureSize);

        if (tr.x >= 0 && tr.x < textureSize && tr.y >= 0 && tr.y < textureSize && bakedTexture)
        {
            Color col = bakedTexture.GetPixel(tr.x, tr.y);

            // With the default height 1000 and distance 2000, y becomes 1000 - 2000 = -1000 and is
            // then negated to 1000. That value is the y of sampledPosition.
            worldPosition.y = height;

            worldPosition += Vector3.down * distance;

            worldPosition.y = -worldPosition.y;

            sampledPosition = worldPosition;

            // The pixel colour is turned into a key and matched against each area's unique ID. The
            // first match wins.
            uint key = HawkMathUtils.ColorToUniqueID(col);

            for (int i = 0; i < fishAreas.Length; i++)
            {
                if (fishAreas[i].GetUniqueID() == key)
                {
                    return fishAreas[i];
                }
            }
        }

        return defaultFishArea;
    }

    // Checks the default area first, then fishAreas, and returns null when no area has the ID.
    public FishAreaScriptableObject GetFishAreaByUniqueID(uint uniqueid)
    {
        if (defaultFishArea && defaultFishArea.GetUniqueID() == uniqueid)
        {
            return defaultFishArea;
        }

        if (fishAreas != null)
        {
            for (int i = 0; i < fishAreas.Length; i++)
            {
                if (fishAreas[i].GetUniqueID() == uniqueid)
                {
                    return fishAreas[i];
                }
            }
        }

        return null;
    }
    #endregion

    #region Getters & Setters
    public int GetTextureSize()
    {
        return textureSize;
    }

    public float GetOrthoSize()
    {
        return orthoSize;
    }

    public float GetHeight()
    {
        return height;
    }

    public float GetDistance()
    {
        return distance;
    }

    public FishAreaScriptableObject[] GetAllFishingArea()
    {
        return fishAreas;
    }
    #endregion
}
