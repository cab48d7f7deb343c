/*
 * Recycles clothing piece instances so clothing can reuse an inactive copy instead of
 * instantiating the prefab again. ClothingPoolingManager keeps a stack of inactive pieces for each
 * clothing Guid. MakeAvaliable resets, deactivates and pushes a piece, and the PopOrAllocClothing
 * overloads pop and reactivate one, or instantiate when no stack exists for that Guid. A stack is
 * removed as soon as it is popped empty, so a stored stack holds at least one piece. About once a
 * second, stacks left untouched for five seconds have their pieces destroyed and are dropped.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Unity.Collections;

class ClothingPoolingClothingData
{
    public List<ClothingPiece> avaliableClothing = new List<ClothingPiece>();
    /// <summary>
    /// Refreshed by every Pop and by each Push that adds a piece; UpdateClearUp compares it with
    /// the current time to find stale stacks.
    /// </summary>
    public float timeSinceLastAccessed = 0f;

    public void Push(ClothingPiece clothingPiece)
    {
        if (avaliableClothing.Contains(clothingPiece))
            return;

        timeSinceLastAccessed = Time.time;

        avaliableClothing.Add(clothingPiece);
    }

    /// <summary>
    /// Returns the most recently pushed piece, last in first out. It throws on an empty list, which
    /// the manager avoids by dropping a stack once it empties.
    /// </summary>
    public ClothingPiece Pop()
    {
        timeSinceLastAccessed = Time.time;

        var clothing_piece = avaliableClothing[avaliableClothing.Count - 1];

        avaliableClothing.RemoveAt(avaliableClothing.Count - 1);

        return clothing_piece;
    }

    /// <summary>
    /// Destroys and releases each piece that is still alive, skips any already destroyed, then
    /// empties the list.
    /// </summary>
    public void Clear()
    {
        foreach (var clothing_piece in avaliableClothing)
        {
            if (clothing_piece)
            {
                AddressablesHelper.DestroyRelease(clothing_piece.gameObject);
            }
        }
        avaliableClothing.Clear();
    }

    public bool IsEmpty()
    {
        return avaliableClothing.Count <= 0;
    }
}

[UnitySingleton(UnitySingletonAttribute.Type.Global, true)]
public class ClothingPoolingManager : UnitySingleton<ClothingPoolingManager>
{
    Dictionary<Guid, ClothingPoolingClothingData> avaliablePooled = new Dictionary<Guid, ClothingPoolingClothingData>();
    List<Guid> clearCache = new List<Guid>();

    /// <summary>
    /// Idle seconds before a stack is cleared; the scan runs at most once per second, so a stack
    /// can outlive this by up to about a second.
    /// </summary>
    const float ClearPoolAfterSeconds = 5f;
    float timeSinceLastClearUp = 0f;

    void Update()
    {
        UpdateClearUp();
    }

    void UpdateClearUp()
    {
        if (Time.time - timeSinceLastClearUp < 1f)
            return;

        timeSinceLastClearUp = Time.time;

        // Keys are collected here and removed after the loop, because removing from a Dictionary
        // while enumerating it throws.
        clearCache.Clear();
        foreach (var item in avaliablePooled)
        {
            // For example, a stack last touched at 10.0 survives a scan at 14.5 and is cleared by
            // the first scan at or after 15.0.
            if (timeSinceLastClearUp - item.Value.timeSinceLastAccessed < ClearPoolAfterSeconds)
                continue;

            clearCache.Add(item.Key);
            item.Value.Clear();
        }

        for (int i = 0; i < clearCache.Count; i++)
        {
            avaliablePooled.Remove(clearCache[i]);
        }
    }

    public void MakeAvaliable(ClothingPiece clothingPiece)
    {
        if (!clothingPiece)
        {
            return;
        }
        // Pieces baked into the scene in the editor are destroyed instead of pooled.
        if (clothingPiece.IsEditorBaked())
        {
            Destroy(clothingPiece.gameObject);
            return;
        }

        var guid = clothingPiece.GetGuid();

        ClothingPoolingClothingData clothingPoolingData;
        if (!avaliablePooled.TryGetValue(guid, out clothingPoolingData))
        {
            clothingPoolingData = new ClothingPoolingClothingData();

            avaliablePooled.Add(guid, clothingPoolingData);
        }

        // The piece is reset and hidden before it waits in the pool; popping reactivates it.
        clothingPiece.Default();

        clothingPiece.gameObject.SetActive(false);

        clothingPoolingData.Push(clothingPiece);
    }

    void MakeUnavaliable(ClothingPiece clothingPiece)
    {
        if (!clothingPiece)
        {
            return;
        }

        clothingPiece.gameObject.SetActive(true);
    }

    /// <summary>
    /// Synchronous path: returns a pooled piece or a new instance parented under this manager, or
    /// null for a null or unregistered prefab.
    /// </summary>
    public ClothingPiece PopOrAllocClothing(ClothingPiece clothingPiecePrefab)
    {
        if (!clothingPiecePrefab)
        {
            return null;
        }

        var clothing_guid = clothingPiecePrefab.GetGuid();

        if (!ClothingManager.Instance.IsRegistered(clothing_guid))
        {
            Debug.LogError("Clothing is not registered! - Use ClothingManager.Register on clothing " + clothingPiecePrefab.gameObject.name, clothingPiecePrefab.gameObject);
            return null;
        }

        ClothingPiece clothing_inst = null;

        ClothingPoolingClothingData clothingPoolingData;
        if (avaliablePooled.TryGetValue(clothing_guid, out clothingPoolingData))
        {
            ClothingPiece clothingPiece = clothingPoolingData.Pop();

            // Once the stack is popped empty it is dropped, so later calls instantiate instead of
            // popping from an empty list.
            if (clothingPoolingData.IsEmpty())
                avaliablePooled.Remove(clothing_guid);

            MakeUnavaliable(clothingPiece);
            clothing_inst = clothingPiece;
            // A pooled piece may have been destroyed while it waited; the retry pops the next
            // piece, or instantiates once the stack is gone.
            if (clothing_inst == false || clothing_inst.IsDestroyed())
            {
                clothing_inst = PopOrAllocClothing(clothingPiecePrefab);
            }
        }
        else
        {
            clothing_inst = Instantiate(clothingPiecePrefab, transform);

            if (clothing_inst)
            {
                clothing_inst.gameObject.name = clothingPiecePrefab.gameObject.name;
            }
        }

        return clothing_inst;
    }

    /// <summary>
    /// Resolves the asset reference through ClothingManager and continues with the
    /// ClothingAssetReference overload; an invalid runtime key reports null at once.
    /// </summary>
    public void PopOrAllocClothing(AssetReference clothingPiecePrefab, Action<ClothingPiece> onComplete)
    {
        if (clothingPiecePrefab.RuntimeKeyIsValid() == false)
        {
            onComplete?.Invoke(null);
            return;
        }

        var clothing_guid = ClothingManager.Instance.GetClothingReference(clothingPiecePrefab);

        PopOrAllocClothing(clothing_guid, onComplete);
    }

    /// <summary>
    /// Asynchronous path: onComplete gets a pooled piece within this call, or a new instance one
    /// frame after the instantiation callback runs.
    /// </summary>
    public void PopOrAllocClothing(ClothingAssetReference clothingAssetReference, Action<ClothingPiece> onComplete)
    {
        if (clothingAssetReference == null)
        {
            onComplete?.Invoke(null);
            return;
        }

        var clothing_guid = clothingAssetReference.clothingGuid;

        ClothingPoolingClothingData clothingPoolingData;
        if (avaliablePooled.TryGetValue(clothing_guid, out clothingPoolingData))
        {
            ClothingPiece clothingPiece = clothingPoolingData.Pop();

            if (clothingPoolingData.IsEmpty())
                avaliablePooled.Remove(clothing_guid);

            MakeUnavaliable(clothingPiece);
            var clothing_inst = clothingPiece;
            if (clothing_inst == false || clothing_inst.IsDestroyed())
            {
                PopOrAllocClothing(clothingAssetReference, onComplete);
                return;
            }

            onComplete?.Invoke(clothing_inst);
        }
        else
        {
            clothingAssetReference.clothingPrefab.InstantiateAsync(x =>
            {
                // If this manager has been destroyed by the time the callback runs, no coroutine
                // starts and onComplete is never called.
                if (this)
                    StartCoroutine(WaitOneFrame());

                IEnumerator WaitOneFrame()
                {
                    // Disable/Enable script related - like box collider scale or transform position and rotation
                    // Need an update in transform shake the object that has collider like box or sphere
                    yield return null;

                    if (x)
                    {
                        onComplete?.Invoke(x.GetComponent<ClothingPiece>());
                    }
                    else
                    {
                        onComplete?.Invoke(null);
                    }
                }
            }, transform, false);
        }
    }
}
