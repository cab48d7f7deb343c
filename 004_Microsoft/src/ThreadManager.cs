/*
 * Persistent singleton that runs one background thread to execute queued Actions. Run adds an
 * action under threadLock and pulses it; the worker waits while the queue is empty, moves the
 * queued actions to a local list under the lock, then invokes them outside the lock. Actions
 * therefore run off Unity's main thread.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Threading;
using System;

[UnitySingleton(UnitySingletonAttribute.Type.PersistentBetweenScenes, false, "", false, true)]
public class ThreadManager : UnitySingleton<ThreadManager>
{
    private Thread thread;
    private object threadLock = new object();
    private List<Action> actions = new List<Action>();

    private void Start()
    {
        // Actions queued before Start stay in the list and run once the worker starts.
        thread = new Thread(new ThreadStart(RunThread));
        if(thread != null)
            thread.Start();
    }

    private void OnDestroy()
    {
        if(thread != null && thread.IsAlive)
            thread.Abort();
    }

    private void RunThread()
    {
        List<Action> cache = new List<Action>();

        while(true)
        {
            lock(threadLock)
            {
                if (actions.Count <= 0)
                    Monitor.Wait(threadLock);

                cache.AddRange(actions);
                actions.Clear();
            }

            // Null actions are skipped by the null-conditional invoke.
            foreach(var look in cache)
                look?.Invoke();

            cache.Clear();
        }
    }

    public static void Run(Action action)
    {
        // Outside play mode, or when no instance exists, the action is dropped silently.
        if (!Application.isPlaying)
            return;

        if (UnitySingleton<ThreadManager>.Instance)
        {
            ThreadManager threadManager = UnitySingleton<ThreadManager>.GetRawInstance();
            lock(threadManager.threadLock)
            {
                threadManager.actions.Add(action);
                Monitor.Pulse(threadManager.threadLock);
            }
        }
    }
}
