/*
 * Abstract base for reward assets. Reward is the public entry point, and RewardInternal is the
 * subclass step that forwards to the reward manager. Each asset carries a stored id string.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

[Serializable]
public abstract class RewardData : ScriptableObject
{
    [SerializeField, HawkReadOnly]
    private string assetid;

    public abstract void Reward(IList<PlayerController> playerControllers);

    protected abstract void RewardInternal(IList<PlayerController> playerControllers, params object[] args);

    protected virtual void OnValidate()
    {
    }

    /// <summary>
    /// Parses the stored id and falls back to Guid.Empty when the id is missing or is not a valid
    /// GUID.
    /// </summary>
    public Guid GetAssetid()
    {
        Guid guid;
        if(Guid.TryParse(assetid, out guid))
        {
            return guid;
        }
        return Guid.Empty;
    }
}
