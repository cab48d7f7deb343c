/*
 * Base for the events MineCartRandom picks, where Pick and Unpick forward to abstract hooks. The
 * switch variant turns a list of objects on when picked and off when unpicked. It remembers the
 * picked state so that content added later matches it.
 */
using System.Collections.Generic;
using ModWobblyLife;
using UnityEngine;

public abstract class MineCartRandomEvent : MonoBehaviour
{
    public void Pick()
    {
        OnPick();
    }
    public void Unpick()
    {
        OnUnpick();
    }

    protected abstract void OnPick();
    protected abstract void OnUnpick();
}
public class MineCartRandomEventSwitch : MineCartRandomEvent
{
    [SerializeField]
    private List<GameObject> contents;

    bool bPicked;

    public void AddContent(GameObject content)
    {
        contents.Add(content);
        // New content immediately takes on the current picked state.
        content.SetActive(bPicked);
    }
    public void RemoveContent(GameObject content)
    {
        // Removed content keeps whatever active state it had.
        contents.Remove(content);
    }

    protected override void OnPick()
    {
        bPicked = true;

        foreach (var item in contents)
        {
            if (item)
                item.SetActive(true);
        }
    }
    protected override void OnUnpick()
    {
        bPicked = false;

        foreach (var item in contents)
        {
            if (item)
                item.SetActive(false);
        }
    }
}
