/*
 * Save section holding a private barrel counter and a change callback; its lifecycle methods do
 * nothing and IsValid always returns true.
 */
using System;
using UnityEngine;

[Serializable]
public class SaveStatsData : ISaveGame
{
    public Action<SaveStatsData> onStatChanged;

    [SerializeField]
    private int toxicWasteBarrelsFed;

    public void Default()
    {
    }

    public void PreSave()
    {
    }

    public void PostLoad()
    {
    }

    public bool IsValid()
    {
        return true;
    }
}
