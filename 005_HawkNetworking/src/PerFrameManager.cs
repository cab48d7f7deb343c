/*
 * Runs queued actions on the main loop, at most two per frame, through a persistent MonoBehaviour
 * created the first time Run is called. Actions queued after the application starts quitting are
 * dropped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class PerFrameManager : MonoBehaviour
{
    static bool bReady = false;
    static bool bQuit = false;

    static PerFrameManager instance;
    Queue<Action> updateActions = new Queue<Action>();

    public static void TouchInstance()
    {
        if (instance == false)
        {
            GameObject perFrameGO = new GameObject("PerFrameManager");
            if (perFrameGO)
            {
                instance = perFrameGO.AddComponent<PerFrameManager>();
                DontDestroyOnLoad(perFrameGO);
                bReady = true;
            }
        }
    }

    private void Update()
    {
        int perFrame = 2;
        // Post-decrement runs the body at most twice; null actions are dequeued and count toward
        // that limit.
        while (perFrame-- > 0)
        {
            if (updateActions.Count <= 0) break;

            Action updateDelegate = updateActions.Dequeue();
            if (updateDelegate != null) updateDelegate.Invoke();
        }
    }

    public static void Run(Action action)
    {
        if (!bReady)
        {
            TouchInstance();
        }
        if (bReady && !bQuit)
        {
            instance.updateActions.Enqueue(action);
        }
    }

    void OnApplicationQuit()
    {
        bQuit = true;
    }
}
