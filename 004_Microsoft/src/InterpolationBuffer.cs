/*
 * Buffers snapshots ordered by a ushort uniqueid and releases them on a fixed send rate. On every
 * sendRateTick-th call of UpdateRecieveSendBufferFixed the server runs the sendSnapshot delegate,
 * while a client, once initalFill snapshots have arrived, dequeues one snapshot per tick into
 * onSnapshot. The client counts how many consecutive ticks the buffer stayed below min_buffer,
 * above max_buffer or in between, and after 50 such ticks goes back to filling, releases three
 * snapshots per tick, or calls an overridable hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Base for buffered items; uniqueid orders them and identifies duplicates in Insert.
/// </summary>
public abstract class InterpolationSnap
{
    public ushort uniqueid;
}

[Serializable]
public class InterpolationBuffer<T> where T : InterpolationSnap
{
    protected List<T> buffer;
    protected uint min_buffer;
    protected uint max_buffer;
    protected uint initalFill;
    /// <summary>
    /// While true, UpdateClient releases nothing; Insert and Enqueue clear it once the count
    /// reaches initalFill, and UpdateClient sets it again after a long shortage.
    /// </summary>
    protected bool bFilling;
    
    private uint sendRateTick;
    private uint currentTick;
    
    private float lastFixedDeltaTimeTick;
    
    /// <summary>
    /// Number of consecutive send ticks a buffer state must last before UpdateClient reacts.
    /// </summary>
    private const int TICKS_BEFORE_CORRECTION = 50;
    private const int TICKS_BEFORE_CORRECTION_LOW = 50;
    
    private int numOfSequentialFramesWithTooSmallBuffer;
    private int numOfSequentialFramesWithTooLargeBuffer;
    private int numOfSequentialFramesWithPerfectBuffer;

    /// <summary>
    /// bSkipping is true for every snapshot but the last one released in the same tick.
    /// </summary>
    public delegate void OnSnapshot(T snapshot, bool bSkipping);

    public delegate void SendSnapshot();

    private SendSnapshot sendSnapshot;
    private OnSnapshot onSnapshot;
    
    private Func<bool> onBufferEmpty;

    public int Count => buffer.Count;

    public InterpolationBuffer(SendSnapshot sendSnapshot, OnSnapshot onSnapshot, uint sendRateTick, uint initalFill, uint min_buffer, uint max_buffer)
    {
        this.sendSnapshot = sendSnapshot;
        this.onSnapshot = onSnapshot;
        this.initalFill = initalFill;
        this.sendRateTick = sendRateTick;
        this.min_buffer = min_buffer;
        this.max_buffer = max_buffer;

        this.bFilling = true;
        //Since i had to change last key to last index, the buffer has to be a list
        buffer = new List<T>();
    }

    /// <summary>
    /// Counts calls and acts on every sendRateTick-th one, recording Time.time for
    /// GetLastFixedDeltaTimeTick. Example: with sendRateTick 3 it acts on calls 3, 6 and 9; with 0
    /// or 1 it acts on every call.
    /// </summary>
    public void UpdateRecieveSendBufferFixed(bool bIsServer)
    {
        currentTick++;
        if (currentTick >= sendRateTick)
        {
            currentTick = 0;
            lastFixedDeltaTimeTick = Time.time;
            if (bIsServer)
            {
                UpdateServer(sendSnapshot);
            }
            else
            {
                UpdateClient(onSnapshot);
            }
        }
    }

    protected virtual void UpdateServer(SendSnapshot sendSnapshot)
    {
        sendSnapshot();
    }

    protected virtual void UpdateClient(OnSnapshot onSnapshot)
    {
        if (!bFilling)
        {
            int multiplier = 1;
            int bufferCount = Count;
            // Empty buffer: the OnBufferEmpty hook runs, then the optional delegate may refill; if
            // it returns true the count is reread and the tick goes on, otherwise the tick counts
            // as too small, nothing is released, and filling restarts after 50 such ticks.
            if (bufferCount == 0)
            {
                bool bExecuted = false;
                OnBufferEmpty();

                if (onBufferEmpty != null)
                {
                    bool bForceExecuteBufferEmpty = onBufferEmpty();
                    if (bForceExecuteBufferEmpty)
                    {
                        bExecuted = true;
                        bufferCount = Count;
                    }
                    else
                    {
                        bExecuted = false;
                    }
                }
                
                if (!bExecuted)
                {
                    numOfSequentialFramesWithTooSmallBuffer++;
                    numOfSequentialFramesWithTooLargeBuffer = 0;
                    numOfSequentialFramesWithPerfectBuffer = 0;
                    if (numOfSequentialFramesWithTooSmallBuffer >= TICKS_BEFORE_CORRECTION)
                    {
                        bFilling = true;
                    }
                    return;
                }
            }

            // Below min_buffer one snapshot is still released on each tick until the 50th
            // consecutive one, which switches back to filling and releases none.
            if (bufferCount < min_buffer)
            {
                numOfSequentialFramesWithTooSmallBuffer++;
                numOfSequentialFramesWithTooLargeBuffer = 0;
                numOfSequentialFramesWithPerfectBuffer = 0;
                if (numOfSequentialFramesWithTooSmallBuffer >= TICKS_BEFORE_CORRECTION)
                {
                    //Refill
                    bFilling = true;
                    
                    OnBufferEmpty();
                    return;
                }
            }
            else if (bufferCount > max_buffer)
            {
                numOfSequentialFramesWithTooLargeBuffer++;
                numOfSequentialFramesWithTooSmallBuffer = 0;
                numOfSequentialFramesWithPerfectBuffer = 0;
                // The counter is not reset here, so every further tick above max_buffer also
                // releases three. Example with max_buffer 5 and 7 queued on the 50th tick: three
                // are dequeued, leaving 4, and the next tick resets the counter.
                if (numOfSequentialFramesWithTooLargeBuffer >= TICKS_BEFORE_CORRECTION)
                {
                    //Instead of trying to gradually speed up, just apply 3 snapshots instantly
                    //The lerping will be sped up because its lerping to to ahead in the buffer
                    //Output will look stable and everythings in sync again which is quite ironic hm
                    multiplier = 3;
                    OnBufferFull();
                }
            }
            else
            {
                numOfSequentialFramesWithTooLargeBuffer = 0;
                numOfSequentialFramesWithTooSmallBuffer = 0;
                numOfSequentialFramesWithPerfectBuffer++;
                // The hook fires on the 50th in-range tick and on each following one while the
                // buffer stays in range.
                if (numOfSequentialFramesWithPerfectBuffer >= TICKS_BEFORE_CORRECTION)
                {
                    OnBufferPerfect();
                }
            }

            for (int i = 0; i < multiplier; i++)
            {
                onSnapshot(Dequeue(), !(i+1==multiplier));
            }
        }
    }

    protected virtual void OnBufferEmpty()
    {
    }
    
    protected virtual void OnBufferFull()
    {
    }

    protected virtual void OnBufferPerfect()
    {
    }

    /// <summary>
    /// Places value in id order: entries with the same id are removed first, then value goes
    /// directly before the entry whose id is one higher. Example: ids 5, 6, 8 plus 7 give 5, 6, 7,
    /// 8; adding 9 finds no successor, is dropped and returns false. The subtraction happens in
    /// int, so an entry with id 0 is never a successor.
    /// </summary>
    public bool Insert(T value)
    {
        T val = value;
        ushort id = val.uniqueid;
        //Check if there is a snapshot already with the same id
        
        for (int i = buffer.Count - 1; i >= 0; i--)
        {
            if (buffer[i].uniqueid == id)
            {
                buffer.RemoveAt(i);
            }
        }

        bool bInserted = false;
        if (buffer.Count > 0)
        {
            for (int i = 0; i < buffer.Count; i++)
            {
                if (id == buffer[i].uniqueid - 1)
                {
                    // Grows the list by one and shifts entries from i upward to free slot i.
                    int oldBufferCount = buffer.Count;
                    buffer.Add(default(T));
                    
                    //This moves everything upwards to 
                    for (int j = oldBufferCount - 1; j >= i; j--)
                    {
                        buffer[j+1] = buffer[j];
                    }
                    
                    buffer[i] = value;
                    
                    bInserted = true;
                    break;
                }
            }
        }
        else
        {
            buffer.Add(value);
            bInserted = true;
        }

        // Runs even when value was dropped, so the fill state depends only on the count.
        if (buffer.Count >= initalFill)
        {
            bFilling = false;
        }
        
        return bInserted;
    }

    /// <summary>
    /// Appends without ordering or duplicate checks.
    /// </summary>
    public void Enqueue(T value)
    {
        buffer.Add(value);
        if (buffer.Count >= initalFill)
        {
            bFilling = false;
        }
    }

    //Latest snapshot in the buffer
    public T PeekEnd()
    {
        // These peeks and Dequeue return null on an empty buffer, since T is a reference type.
        return buffer.LastOrDefault();
    }

    //Oldest in buffer
    public T PeekNext()
    {
        if (buffer.Count > 0)
        {
            return buffer[0];
        }
        return default(T);
    }

    //Removes the oldest snapshot in the buffer
    public T Dequeue()
    {
        T returnValue = default(T);
        if (buffer.Count > 0)
        {
            returnValue = buffer[0];
            buffer.RemoveAt(0);
        }

        return returnValue;
    }

    /// <summary>
    /// Leaves bFilling and the streak counters as they are.
    /// </summary>
    public void ClearBuffer()
    {
        buffer.Clear();
    }

    public uint GetMinBuffer()
    {
        return min_buffer;
    }

    public uint GetMaxBuffer()
    {
        return max_buffer;
    }
    
    public uint GetInitalFill()
    {
        return initalFill;
    }

    public void SetBufferEmptyFunc(Func<bool> onBufferEmpty)
    {
        this.onBufferEmpty = onBufferEmpty;
    }

    public float GetLastFixedDeltaTimeTick()
    {
        return lastFixedDeltaTimeTick;
    }
}
