/*
 * Runs message serialization and deserialization on one background thread. Callers queue jobs
 * under lockThread and pulse the thread awake. The worker moves the queued jobs into its own lists
 * and processes them outside the lock. Each result is handed to its callback either directly on
 * the worker thread or, if the job asks, through lists drained on the main thread by
 * MainThreadManager. Input to deserialization is copied into a rented buffer, so the caller can
 * reuse its own buffer at once.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

[DisallowMultipleComponent]
public class SerializerDeserializerThread : MonoBehaviour
{
    /// <summary>
    /// Written by callers and read by the worker, always under lockThread.
    /// </summary>
    private volatile List<HawkMesssageThreadSerialize> waiting_serializeMessages = new List<HawkMesssageThreadSerialize>();
    private volatile List<HawkMessageThreadDeserialize> waiting_deserializeMessages = new List<HawkMessageThreadDeserialize>();

    private volatile object lockThread = new object();

    /// <summary>
    /// Results waiting for the main thread. The Thread list is guarded by a lock on the list
    /// itself, and the MainThread list is touched only on the main thread.
    /// </summary>
    private List<HawkMessageThreadDeserialize> deserilizedMessagesThread = new List<HawkMessageThreadDeserialize>(); 
    private List<HawkMessageThreadDeserialize> deserilizedMessagesMainThread = new List<HawkMessageThreadDeserialize>(); 

    private List<HawkThreadSerializePost> serializeMessagesThread = new List<HawkThreadSerializePost>(); 
    private List<HawkThreadSerializePost> serializeMessagesMainThread = new List<HawkThreadSerializePost>(); 

    /// <summary>
    /// Used only by the worker thread, so they need no lock.
    /// </summary>
    private List<HawkMesssageThreadSerialize> threadOnly_serializeMessages = new List<HawkMesssageThreadSerialize>(); 
    private List<HawkMessageThreadDeserialize> threadOnly_deserializeMessages = new List<HawkMessageThreadDeserialize>(); 

    private static SerializerDeserializerThread _instance;

    /// <summary>
    /// Finds or creates the singleton on demand, but returns null once the application is quitting,
    /// so nothing is recreated during shutdown.
    /// </summary>
    public static SerializerDeserializerThread Instance {
        get {
            if (bApplicationQuitting)
            {
                return null;
            }

            if (!_instance)
                _instance = FindObjectOfType<SerializerDeserializerThread>();
            if (!_instance)
                _instance = new GameObject(nameof(SerializerDeserializerThread)).AddComponent<SerializerDeserializerThread>();
            return _instance;
        }
    }

    private static bool bApplicationQuitting;

    private Thread thread;

    /// <summary>
    /// Only the first instance persists across scenes and starts the worker. Duplicates destroy
    /// themselves.
    /// </summary>
    private void Awake()
    {
        if (!_instance || _instance == this)
        {
            DontDestroyOnLoad(gameObject);
            Awake_Checked();
        }
        else
        {
            Debug.LogWarning("Destroying duplicate object " + nameof(SerializerDeserializerThread));
            Destroy(gameObject);
        }
    }

    private void Awake_Checked()
    {
        HawkNetworking.MainThreadManager.TouchInstance();
        // The delegates are created once here, so that each MainThreadManager.Run call does not
        // allocate a new one.
        mainThreadHandleDeserilizedMessages = new Action(MainThreadHandleDeserilizedMessages);
        mainThreadHandleSerializedMessages = new Action(MainThreadHandleSerializedMessages);

        thread = new Thread(ThreadRun) { IsBackground = true };
        thread.Start();
    }

    private void OnDestroy()
    {
        bCloseThread = true;

        if (thread != null)
        {
            lock (lockThread) Monitor.Pulse(lockThread); // Thread.Abort is unsupported on .NET: wake the worker so it sees bCloseThread
        }
    }

    private volatile bool bCloseThread;
    private System.Action mainThreadHandleDeserilizedMessages;
    private System.Action mainThreadHandleSerializedMessages;

    /// <summary>
    /// Takes every pending serialize result under the lock and runs the callbacks outside it. Each
    /// writer's PushWriter is called only after its callback has used the bytes. Runs are queued
    /// once per job, but each one drains everything, so later runs may find the list empty.
    /// </summary>
    private void MainThreadHandleSerializedMessages()
    {
        lock(serializeMessagesThread)
        {
            serializeMessagesMainThread.Clear();
            serializeMessagesMainThread.AddRange(serializeMessagesThread);
            serializeMessagesThread.Clear();
        }

        for (int i = 0; i < serializeMessagesMainThread.Count; i++)
        {
            HawkThreadSerializePost serObject = serializeMessagesMainThread[i];
            serObject.serialize.onSerialized?.Invoke(serObject.output);
            serObject.writer.PushWriter();
        }

        serializeMessagesMainThread.Clear();
    }

    /// <summary>
    /// Drains the deserialize results the same way as the serialize results above.
    /// </summary>
    private void MainThreadHandleDeserilizedMessages()
    {
        lock(deserilizedMessagesThread)
        {
            deserilizedMessagesMainThread.Clear();
            deserilizedMessagesMainThread.AddRange(deserilizedMessagesThread);
            deserilizedMessagesThread.Clear();
        }

        for (int i = 0; i < deserilizedMessagesMainThread.Count; i++)
        {
            HawkMessageThreadDeserialize msg = deserilizedMessagesMainThread[i];
            // The rented input buffer is returned before the callback, so the callback gets the
            // deserialized message but not the raw bytes.
            ReturnRentedCopy(msg.data);
            msg.onDeserialized?.Invoke(msg.cachedObject);
        }

        deserilizedMessagesMainThread.Clear();
    }

    /// <summary>
    /// Loops until bCloseThread is set. Each pass takes all waiting jobs, processes serialize jobs
    /// before deserialize jobs, and waits only when there was nothing to take.
    /// </summary>
    private void ThreadRun()
    {
        while(!bCloseThread)
        {
            lock(lockThread)
            {
                threadOnly_serializeMessages.AddRange(waiting_serializeMessages);
                waiting_serializeMessages.Clear();

                threadOnly_deserializeMessages.AddRange(waiting_deserializeMessages);
                waiting_deserializeMessages.Clear();

                // A pulse from Serialize, Deserialize or OnDestroy wakes the wait. Jobs queued
                // during processing are picked up on the next pass without waiting.
                if (threadOnly_serializeMessages.Count == 0
                    && threadOnly_deserializeMessages.Count == 0)
                    Monitor.Wait(lockThread);
            }

            for (int i = 0; i < threadOnly_serializeMessages.Count; i++)
                ThreadSerialize(threadOnly_serializeMessages[i]);
            threadOnly_serializeMessages.Clear();

            for (int i = 0; i < threadOnly_deserializeMessages.Count; i++)
                ThreadDeserialize(threadOnly_deserializeMessages[i]);
            threadOnly_deserializeMessages.Clear();
        }
    }

    /// <summary>
    /// Serializes on the worker thread. The result either goes to the main-thread list or straight
    /// to onSerialized on the worker, and PushWriter runs after the callback in both cases.
    /// </summary>
    private void ThreadSerialize(HawkMesssageThreadSerialize threadSerialize)
    {
        ArraySegment<byte> bytes = threadSerialize.hawkMessage.SerializeNonAlloc(out HawkNetWriter writer);

        if (threadSerialize.bMainThreadAfterSerialize)
        {
            lock (serializeMessagesThread)
            {
                HawkThreadSerializePost output = new HawkThreadSerializePost();
                output.serialize = threadSerialize;
                output.writer = writer;
                output.output = bytes;
                serializeMessagesThread.Add(output);
            }

            MainThreadManager.Run(mainThreadHandleSerializedMessages);
        }
        else
        {
            threadSerialize.onSerialized?.Invoke(bytes);
            writer.PushWriter();
        }
    }

    /// <summary>
    /// Fills the cached message object when one was given, and otherwise builds a message of the
    /// requested type. It then delivers the result on the main thread or on the worker.
    /// </summary>
    private void ThreadDeserialize(HawkMessageThreadDeserialize threadDeserialize)
    {
        IHawkMessage message = null;
        if (threadDeserialize.cachedObject != null)
        {
            message = threadDeserialize.cachedObject.Deserialize(threadDeserialize.data);
        }
        else
        {
            message = threadDeserialize.data.Deserialize(threadDeserialize.dataType);
        }

        if (threadDeserialize.bMainThreadAfterDeserialize)
        {
            // The result is stored back on the job, so the main-thread handler passes this message
            // to onDeserialized.
            threadDeserialize.cachedObject = message;

            lock (deserilizedMessagesThread)
            {
                deserilizedMessagesThread.Add(threadDeserialize);
            }

            MainThreadManager.Run(mainThreadHandleDeserilizedMessages);
        }
        else
        {
            ReturnRentedCopy(threadDeserialize.data);
            threadDeserialize.onDeserialized?.Invoke(message);
        }
    }

    public void Serialize(IHawkMessage hawkMessage, OnThreadSerialized onSerialized, bool bMainThreadAfterSerialize)
    {
        HawkMesssageThreadSerialize serialize = new HawkMesssageThreadSerialize();
        serialize.hawkMessage = hawkMessage;
        serialize.onSerialized = onSerialized;
        serialize.bMainThreadAfterSerialize = bMainThreadAfterSerialize;

        lock (lockThread)
        {
            waiting_serializeMessages.Add(serialize);
            Monitor.Pulse(lockThread);
        }
    }

    /// <summary>
    /// Queues a deserialize job that builds a new message of dataType.
    /// </summary>
    public void Deserialize(ArraySegment<byte> data, Type dataType, OnThreadDeserialized onDeserialized, bool bMainThreadAfterSerialize)
    {
        HawkMessageThreadDeserialize deserialize = new HawkMessageThreadDeserialize();
        // The rented copy makes the job independent of the caller's buffer. It is returned when
        // the job's result is delivered.
        deserialize.data = MakeRentedCopy(data);
        deserialize.dataType = dataType;
        deserialize.onDeserialized = onDeserialized;
        deserialize.bMainThreadAfterDeserialize = bMainThreadAfterSerialize;

        lock (lockThread)
        {
            waiting_deserializeMessages.Add(deserialize);
            Monitor.Pulse(lockThread);
        }
    }

    /// <summary>
    /// Queues a deserialize job that fills the given cachedObject rather than creating a new
    /// message.
    /// </summary>
    public void Deserialize(ArraySegment<byte> data, IHawkMessage cachedObject, OnThreadDeserialized onDeserialized, bool bMainThreadAfterDeserialize)
    {
        HawkMessageThreadDeserialize deserialize = new HawkMessageThreadDeserialize();
        deserialize.data = MakeRentedCopy(data);
        deserialize.cachedObject = cachedObject;
        deserialize.onDeserialized = onDeserialized;
        deserialize.bMainThreadAfterDeserialize = bMainThreadAfterDeserialize;

        lock (lockThread)
        {
            waiting_deserializeMessages.Add(deserialize);
            Monitor.Pulse(lockThread);
        }
    }

    /// <summary>
    /// Copies exactly data.Count bytes, starting at data.Offset, into a buffer from HawkBufferRent.
    /// </summary>
    static ArraySegment<byte> MakeRentedCopy(ArraySegment<byte> data)
    {
        ArraySegment<byte> copy = HawkBufferRent.RentBuffer(data.Count);
        Array.Copy(data.Array, data.Offset, copy.Array, copy.Offset, data.Count);
        return copy;
    }

    static void ReturnRentedCopy(ArraySegment<byte> data)
    {
        HawkBufferRent.ReturnBuffer(data);
    }

    private void OnApplicationQuit()
    {
        bApplicationQuitting = true;
    }
}
