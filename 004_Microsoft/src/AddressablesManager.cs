using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Object = UnityEngine.Object;

/// <summary>
/// Loads through an AssetReference may be asked for many times: the reference is loaded once and
/// counted, each caller gets the loaded asset (null when the load failed), and the asset is
/// released when the last caller releases it. An AssetReference itself refuses a second load
/// while loaded.
/// </summary>
public static class AddressablesManager
{
    private class LoadEntry
    {
        public int count;
        public bool bDone;
        public Object result;
        public List<Action<Object>> waiting = new List<Action<Object>>();
    }

    private static readonly Dictionary<AssetReference, LoadEntry> entries = new Dictionary<AssetReference, LoadEntry>();

    public static void LoadAssetAsync_Fix(AssetReference reference, Action<Object> onLoaded)
    {
        if (reference == null)
        {
            onLoaded?.Invoke(null);
            return;
        }

        LoadEntry entry;
        if (entries.TryGetValue(reference, out entry))
        {
            entry.count++;
            if (entry.bDone)
            {
                onLoaded?.Invoke(entry.result);
            }
            else if (onLoaded != null)
            {
                entry.waiting.Add(onLoaded);
            }
            return;
        }

        entry = new LoadEntry();
        entry.count = 1;
        if (onLoaded != null)
        {
            entry.waiting.Add(onLoaded);
        }
        entries.Add(reference, entry);

        AsyncOperationHandle<Object> handle = reference.LoadAssetAsync<Object>();
        handle.Completed += (x) =>
        {
            entry.bDone = true;
            entry.result = x.Status == AsyncOperationStatus.Succeeded ? x.Result : null;

            Action<Object>[] callbacks = entry.waiting.ToArray();
            entry.waiting.Clear();
            foreach (Action<Object> callback in callbacks)
            {
                callback(entry.result);
            }
        };
    }

    public static void ReleaseAssetAsync_Fix(AssetReference reference)
    {
        LoadEntry entry;
        if (reference == null || !entries.TryGetValue(reference, out entry))
        {
            return;
        }

        entry.count--;
        if (entry.count > 0)
        {
            return;
        }

        entries.Remove(reference);
        reference.ReleaseAsset();
    }
}
