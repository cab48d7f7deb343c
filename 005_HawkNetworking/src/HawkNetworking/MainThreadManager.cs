/*
 * Moves work onto Unity's main thread. Run executes an action at once when called on the main
 * thread without postponing; otherwise it appends the action, under one lock, to the queue indexed
 * by the integer value of its UpdateMode. The MonoBehaviour's Update, LateUpdate and FixedUpdate
 * drain the matching queues, so the enum's values must be 0 to 3. The main thread is the one that
 * ran TouchInstance or Awake.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace HawkNetworking
{
    /// <summary>
    /// Runs actions on the main thread. A call from the main thread runs at once unless
    /// bPostponeToNextFrameIfNecessary is set; every other call is queued and run in the chosen
    /// update of the next frame. Run may be called from any thread; TouchInstance must first be
    /// called on the main thread.
    /// </summary>
    [DisallowMultipleComponent]
    public class MainThreadManager : MonoBehaviour
    {
        private static MainThreadManager instance;
        /// <summary>
        /// Stays at -1 until TouchInstance or Awake sets it, so no thread counts as the main one
        /// before then.
        /// </summary>
        private static int mainThreadId = -1;

        /// <summary>
        /// A single lock guards all four queues, both when Run enqueues and when RunQueue drains.
        /// </summary>
        private static readonly object queueLock = new object();
        private static readonly Queue<Action>[] queues =
        {
            new Queue<Action>(), new Queue<Action>(), new Queue<Action>(), new Queue<Action>()
        };
        /// <summary>
        /// Actions are moved here under the lock and run after it is released. An action can
        /// therefore call Run without blocking, and anything it enqueues waits for the next drain.
        /// </summary>
        private readonly List<Action> running = new List<Action>();

        public static bool InstanceExists
        {
            // Uses UnityEngine.Object's bool conversion, which is false once the instance is
            // destroyed.
            get { return instance; }
        }

        public static void TouchInstance()
        {
            if (instance == false)
            {
                // Records the calling thread as the main thread.
                mainThreadId = Thread.CurrentThread.ManagedThreadId;
                GameObject gameObject = new GameObject(typeof(MainThreadManager).Name);
                instance = gameObject.AddComponent<MainThreadManager>();
                DontDestroyOnLoad(gameObject);
            }
        }

        public static bool IsMainThread()
        {
            return Thread.CurrentThread.ManagedThreadId == mainThreadId;
        }

        public static void Run(Action action, UpdateMode updateMode = UpdateMode.Update, bool bPostponeToNextFrameIfNecessary = false)
        {
            if (action == null)
            {
                return;
            }

            if (!bPostponeToNextFrameIfNecessary && IsMainThread())
            {
                action();
                return;
            }

            lock (queueLock)
            {
                queues[(int)updateMode].Enqueue(action);
            }
        }

        private void Awake()
        {
            if (instance && instance != this)
            {
                // A second instance destroys itself, so queues are drained once per update.
                Destroy(gameObject);
                return;
            }
            instance = this;
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        private void RunQueue(UpdateMode updateMode)
        {
            lock (queueLock)
            {
                var queue = queues[(int)updateMode];
                while (queue.Count > 0)
                {
                    running.Add(queue.Dequeue());
                }
            }

            // Each action's exception is logged separately, so one failure does not stop the
            // remaining actions.
            for (int i = 0; i < running.Count; i++)
            {
                try
                {
                    running[i]();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            running.Clear();
        }

        private void Update()
        {
            RunQueue(UpdateMode.Update);
        }

        private void LateUpdate()
        {
            RunQueue(UpdateMode.LateUpdate);
        }

        private void FixedUpdate()
        {
            // Both fixed-step queues are drained here, FixedUpdate's queue first, once per physics
            // step; frames without a fixed step run neither queue.
            RunQueue(UpdateMode.FixedUpdate);
            RunQueue(UpdateMode.LateFixedUpdate);
        }
    }
}
