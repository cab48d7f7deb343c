/*
 * Wraps a clothing asset that is either a direct Unity object or an Addressables reference, so
 * callers can load, release and instantiate it through one callback-based API.
 * ClothingAssetReferenceObject counts Load calls against one shared load handle, queues callbacks
 * that arrive while that load is still running, and releases the handle when the count falls back
 * to zero. ClothingAssetReference pairs an icon wrapper and a prefab wrapper with the piece's GUID
 * and selection type, and rebuilds the Guid from its string after deserialization.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

[Serializable]
public class ClothingAssetReferenceObject<T>
{
    [SerializeField]
    private AssetReference reference = null;

    /// <summary>
    /// Number of outstanding Load calls sharing the handle; the asset is released when Unload
    /// brings it back to zero.
    /// </summary>
    private int loadRef = 0;
    private AsyncOperationHandle<T> handle;

    private T rawObject;

    /// <summary>
    /// Callbacks queued while the load is still running; Handle_Completed invokes and then clears
    /// them.
    /// </summary>
    private List<Action<T>> awaitingCallbacks = new List<Action<T>>();

    public ClothingAssetReferenceObject(T rawObject)
    {
        this.rawObject = rawObject;
    }

    public ClothingAssetReferenceObject(AssetReference reference)
    {
        this.reference = reference;
    }

    public void Load(Action<T> onComplete)
    {
        if (awaitingCallbacks == null)
        {
            awaitingCallbacks = new List<Action<T>>();
        }

        // Only the first Load starts the Addressables request; later calls join it through the
        // handle in the else branch.
        if (loadRef <= 0)
        {
            ++loadRef;

            if (reference != null && reference.RuntimeKeyIsValid())
            {
                awaitingCallbacks.Add(onComplete);

                handle = Addressables.LoadAssetAsync<T>(reference);
                handle.Completed += Handle_Completed;
            }
        }
        else
        {
            if (handle.IsValid())
            {
                ++loadRef;

                // Status None means the operation has not finished, so the caller waits in the
                // queue; otherwise the finished result is delivered at once.
                if (handle.Status == AsyncOperationStatus.None)
                {
                    awaitingCallbacks.Add(onComplete);
                }
                else
                {
                    onComplete?.Invoke(handle.Result);
                }
            }
        }

        // A raw object needs no loading and is handed straight back to the caller.
        if (IsRawObjectValid() && onComplete != null)
        {
            onComplete(rawObject);
        }
    }

    public void Unload(Action<T> onComplete)
    {
        if (awaitingCallbacks == null)
        {
            awaitingCallbacks = new List<Action<T>>();
        }

        // Only reference-backed loads are counted down, and the count must be positive, so extra
        // Unload calls cannot push it below zero.
        if (loadRef > 0 && reference != null && reference.RuntimeKeyIsValid())
        {
            --loadRef;

            // Drops this caller's pending callback so it is not invoked after the caller has
            // unloaded.
            awaitingCallbacks.Remove(onComplete);

            if (loadRef <= 0)
            {
                if (handle.IsValid())
                {
                    Addressables.Release(handle);
                    // Resetting to a default handle makes IsValid false, so the next Load starts a
                    // new request.
                    handle = new AsyncOperationHandle<T>();
                }
            }
        }

        if (IsRawObjectValid() && onComplete != null)
        {
            onComplete(rawObject);
        }
    }

    public void InstantiateAsync(Action<T> onComplete, Transform parent, bool instantiateInWorldSpace)
    {
        // A raw GameObject is cloned synchronously; any other raw type yields default(T), since
        // only GameObjects can be instantiated here.
        if (IsRawObjectValid())
        {
            if (rawObject is GameObject)
            {
                object obj = GameObject.Instantiate(rawObject as GameObject, parent, instantiateInWorldSpace);

                onComplete?.Invoke((T)obj);
            }
            else
            {
                onComplete?.Invoke(default(T));
            }

            return;
        }

        if (reference != null && reference.RuntimeKeyIsValid())
        {
            // Each call gets its own instance handle, separate from loadRef and the shared load
            // handle.
            AsyncOperationHandle asyncOperationHandle = Addressables.InstantiateAsync(reference, parent, instantiateInWorldSpace, true);
            asyncOperationHandle.Completed += (x) => 
            {
                onComplete?.Invoke((T)x.Result);
            }; 
        }
    }

    /// <summary>
    /// Every caller queued during loading receives the same loaded result, and the queue is then
    /// emptied for the next load.
    /// </summary>
    private void Handle_Completed(AsyncOperationHandle<T> handle)
    {
        for (int i = 0; i < awaitingCallbacks.Count; i++)
        {
            awaitingCallbacks[i]?.Invoke(handle.Result);
        }

        awaitingCallbacks.Clear();
    }

    /// <summary>
    /// Replaces the raw object for any T, not only sprites.
    /// </summary>
    public void SetRawSprite(T rawObject)
    {
        this.rawObject = rawObject;
    }

    public string GetReferenceGuid()
    {
        if (reference == null)
        {
            return null;
        }

        return reference.AssetGUID;
    }

    public AssetReference GetAssetReference()
    {
        return reference;
    }

    private bool IsRawObjectValid()
    {
        // Casting to UnityEngine.Object uses Unity's overloaded null check, so destroyed objects
        // and non-Unity values count as invalid.
        return (rawObject as UnityEngine.Object) != null;
    }

    public bool IsValid()
    {
        return IsRawObjectValid() || (reference != null && reference.RuntimeKeyIsValid());
    }
}

[Serializable]
public class ClothingAssetReference : ISerializationCallbackReceiver
{
    public ClothingAssetReferenceObject<Sprite> clothingIcon;
    public string clothingGuidStr;
    public ClothingAssetReferenceObject<GameObject> clothingPrefab;
    public ClothingSelectionType selectionType;
    
    [NonSerialized]
    public Guid clothingGuid;

    public ClothingAssetReference()
    {

    }

    public ClothingAssetReference(ClothingPiece clothingPiece)
    {
        // Built from a live piece, both wrappers hold raw objects and need no Addressables
        // loading.
        clothingIcon = new ClothingAssetReferenceObject<Sprite>(clothingPiece.GetIconSprite());
        clothingGuidStr = clothingPiece.GetGUIDString();
        clothingPrefab = new ClothingAssetReferenceObject<GameObject>(clothingPiece.gameObject);
        selectionType = clothingPiece.GetClothingSelectionType();
        clothingGuid = clothingPiece.GetGuid();
    }

    public void OnAfterDeserialize()
    {
        // On a missing or malformed string TryParse leaves clothingGuid as Guid.Empty.
        Guid.TryParse(clothingGuidStr, out clothingGuid);
    }

    public void OnBeforeSerialize()
    {
    }
}
