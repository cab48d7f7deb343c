/*
 * Keeps thread-safe pools of reusable writers and readers and builds serialize and deserialize
 * helpers on them, as extension methods on messages, object arrays, byte arrays and segments. Each
 * helper takes a pooled writer or reader, rewinds it or points it at the input, runs the message's
 * own Serialize or Deserialize, and returns it to its queue. Exceptions are logged rather than
 * rethrown, so callers get an empty or partly filled result instead. The overloads that hand back
 * a writer through an out parameter leave that writer checked out, and the caller must push it
 * back once the segment is no longer needed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HawkNetworking
{
    public static class SerializerDeserializerExtensions
    {
        #region Serializer

        static void InitializeWriters()
        {
            lock (writerLock)
            {
                while (writers.Count < InitWriters)
                {
                    writers.Enqueue(new HawkNetWriter());
                }
            }
        }

        /// <summary>
        /// Each call first tops the queue back up to InitWriters entries. It does this through
        /// InitializeWriters, which takes the same lock again; C# locks are re-entrant on the same
        /// thread. The writer is rewound with SeekZero so bytes from its previous use are
        /// overwritten rather than appended to.
        /// </summary>
        static HawkNetWriter PopWriter()
        {
            lock (writerLock)
            {
                InitializeWriters();

                if (writers.Count > 0)
                {
                    HawkNetWriter writer = writers.Dequeue();
                    writer.SeekZero();
                    return writer;
                }
                else
                {
                    //Always on main thread
                    MainThreadManager.Run(() =>
                    {
                        Debug.LogWarning("Running low on writers - Allocating more!");
                    }, UpdateMode.FixedUpdate, true);
                    
                    return new HawkNetWriter();
                }
            }
        }

        /// <summary>
        /// A null writer is ignored, so returning a writer from a failed pop does not put null into
        /// the queue.
        /// </summary>
        public static void PushWriter(this HawkNetWriter writer)
        {
            lock (writerLock)
                if (writer != null)
                {
                    writers.Enqueue(writer);
                }
        }

        /// <summary>
        /// ToArray copies the bytes, so the writer can go back to the pool in finally without
        /// affecting the result. If WriteObjects throws, array stays null and becomes an empty
        /// array, so callers never receive null.
        /// </summary>
        public static byte[] Serialize(this object[] types)
        {
            byte[] array = null;

            HawkNetWriter writer = PopWriter();
            try
            {
                writer.SeekZero();
                writer.WriteObjects(types);
                array = writer.ToArray();

            }
            catch (Exception ex)
            {
                Debug.LogError(ex.Message);
            }
            finally
            {
                writer.PushWriter();
            }

            if (array == null)
            {
                array = new byte[0];
            }

            return array;
        }

        public static ArraySegment<byte> SerializeNonAlloc(this object[] types)
        {
            var segment = SerializeNonAlloc(types, out HawkNetWriter _writer);
            _writer.PushWriter();
            return segment;
        }


        /// <summary>
        /// The returned segment is taken from the writer with AsArraySegment rather than copied,
        /// and the writer comes back through the out parameter. The caller owns it and must call
        /// PushWriter only after finishing with the segment.
        /// </summary>
        public static ArraySegment<byte> SerializeNonAlloc(this object[] types, out HawkNetWriter writer)
        {
            ArraySegment<byte> segment = new ArraySegment<byte>();

            writer = PopWriter();

            try
            {
                writer.SeekZero();
                writer.WriteObjects(types);
                segment = writer.AsArraySegment();

            }
            catch (Exception ex)
            {
                Debug.LogError(ex.Message);
            }


            return segment;
        }


        /// <summary>
        /// Thread Calls
        /// </summary>
        /// <param name="_object"></param>
        /// <param name="onSerailized"></param>
        /// <param name="bMainThreadAfterSerialize"></param>
        public static void SerializeThread(this IHawkMessage _object, OnThreadSerialized onSerailized, bool bMainThreadAfterSerialize = true)
        {
            var instance = SerializerDeserializerThread.Instance;
            if (instance)
            {
                instance.Serialize(_object, onSerailized, bMainThreadAfterSerialize);
            }
        }

        public static void DeserializeThread(this ArraySegment<byte> data, System.Type dataType, OnThreadDeserialized onDeserialized,  bool bMainThreadAfterDeserialize = true)
        {
            var instance = SerializerDeserializerThread.Instance;
            if (instance)
            {
                instance.Deserialize(data, dataType, onDeserialized, bMainThreadAfterDeserialize);
            }
        }

        public static void DeserializeThread(this ArraySegment<byte> data, IHawkMessage cachedObject, OnThreadDeserialized onDeserialized, bool bMainThreadAfterDeserialize = true)
        {
            var instance = SerializerDeserializerThread.Instance;
            if (instance)
            {
                instance.Deserialize(data, cachedObject, onDeserialized, bMainThreadAfterDeserialize);
            }
        }

        /// <summary>
        /// Makes an independent copy of only the segment's bytes, so the result survives reuse of
        /// the source buffer. For example, offset 4 and count 3 copy source bytes 4, 5 and 6 into a
        /// new 3-byte array at offset 0.
        /// </summary>
        public static ArraySegment<byte> Copy(this ArraySegment<byte> source)
        {
            byte[] array = new byte[source.Count];
            Array.Copy(source.Array, source.Offset, array, 0, array.Length);

            return new ArraySegment<byte>(array, 0, array.Length);
        }

        /// <summary>
        /// PopWriter has already rewound the writer. ToArray copies out the result before the
        /// writer returns to the pool.
        /// </summary>
        public static ArraySegment<byte> Serialize(this IHawkMessage _object)
        {
            HawkNetWriter writer = PopWriter();
            writer.Write(_object);
            byte[] array = writer.ToArray();
            writer.PushWriter();
            return new ArraySegment<byte>(array);
        }

        public static ArraySegment<byte> SerializeNonAlloc(this IHawkMessage _object)
        {
            HawkNetWriter writer;
            var segment = SerializeNonAlloc(_object, out writer);
            writer.PushWriter();
            return segment;
        }

        /// <summary>
        /// An exception here, such as a write past the buffer, is logged and leaves segment as a
        /// default ArraySegment whose Array is null. Callers should check for that.
        /// </summary>
        public static ArraySegment<byte> SerializeNonAlloc(this IHawkMessage _object, out HawkNetWriter writer)
        {
            ArraySegment<byte> segment = new ArraySegment<byte>();

            writer = PopWriter();

            try
            {
                writer.SeekZero();
                _object.Serialize(writer);
                segment = writer.AsArraySegment();
            }
            catch (Exception ex)
            {
                Debug.LogError(ex.ToString() + "  This could be that the buffer has ran out of space");
            }

            return segment;
        }

        #endregion

        #region Deserializer

        static void InitializeActionReaders()
        {
            lock (readerLock)
            {
                while (readers.Count < InitReaders)
                {
                    readers.Enqueue(new HawkNetReader());
                }
            }
        }


        /// <summary>
        /// Unlike PopWriter, this does not reset the reader; each caller is expected to point it at
        /// new data with Replace before reading.
        /// </summary>
        public static HawkNetReader PopReader()
        {
            lock (readerLock)
            {
                InitializeActionReaders();

                if (readers.Count > 0)
                {
                    return readers.Dequeue();
                }
                else
                {//Always in main thread
                    MainThreadManager.Run(() =>
                    {
                        Debug.LogError("Ran out of readers!");
                    }, UpdateMode.FixedUpdate, true);
                    return null;
                }
            }
        }

        public static void PushReader(HawkNetReader reader)
        {
            lock (readerLock)
                readers.Enqueue(reader);
        }

        //non-array
        public static void Deserialize(this ArraySegment<byte> segment, Action<HawkNetReader> deserializeAction)
        {
            Deserialize(segment.Array, segment.Count, deserializeAction);
        }
        //non-array
        public static void Deserialize(this byte[] _byteArray, Action<HawkNetReader> deserializeAction)
        {
            Deserialize(_byteArray, _byteArray.Length, deserializeAction);
        }

        /// <summary>
        /// A null array becomes an empty reader instead of an error, so deserializeAction still
        /// runs. The reader goes back to the pool in finally even when the action throws.
        /// </summary>
        public static void Deserialize(this byte[] _byteArray, int length, Action<HawkNetReader> deserializeAction)
        {
            HawkNetReader reader = PopReader();
            try
            {
                if (_byteArray != null)
                {
                    reader.Replace(_byteArray, length);
                }
                else
                {
                    reader.Replace(null, 0);
                }

                deserializeAction?.Invoke(reader);
            }
            catch (Exception ex)
            {
                Debug.LogError(ex.ToString());
            }
            finally
            {
                PushReader(reader);
            }
        }
        //message
        public static IHawkMessage Deserialize(this byte[] _byteArray, System.Type type)
        {
            IHawkMessage _object = (IHawkMessage)Activator.CreateInstance(type);
            if (_object != null)
            {

                Deserialize(_byteArray, _byteArray.Length, ref _object);
            }

            return _object;
        }

        public static IHawkMessage Deserialize(this ArraySegment<byte> _byteArray, System.Type type)
        {
            IHawkMessage _object = (IHawkMessage)Activator.CreateInstance(type);
            if (_object != null)
            {
                Deserialize(_byteArray, ref _object);
            }

            return _object;
        }
        ///message
        public static T Deserialize<T>(this byte[] _byteArray) where T : IHawkMessage, new()
        {

            T returnValue = new T();
            Deserialize(_byteArray, _byteArray.Length, ref returnValue);

            return returnValue;
        }

        /// <summary>
        /// The value is copied into a local and filled by reference, and that local is returned. A
        /// struct message therefore comes back as a filled copy, while a class message is the same
        /// instance changed in place.
        /// </summary>
        public static T Deserialize<T>(this T value, byte[] _byteArray) where T : IHawkMessage
        {
            Deserialize(_byteArray, _byteArray.Length, ref value);
            return value;
        }

        public static T Deserialize<T>(this T value, ArraySegment<byte> segment) where T : IHawkMessage
        {
            Deserialize(segment, ref value);
            return value;
        }


        ///message
        public static T Deserialize<T>(this ArraySegment<byte> segment) where T : IHawkMessage, new()
        {

            T returnValue = new T();
            Deserialize<T>(segment, ref returnValue);

            return returnValue;
        }



        ///Non-Alloc Message
        public static void Deserialize<T>(this ArraySegment<byte> segment, ref T returnValue) where T : IHawkMessage
        {
            Deserialize(segment.Array, segment.Count, ref returnValue);
        }

        ///Non-Alloc Message
        public static void Deserialize<T>(this byte[] _byteArray, int length, ref T returnValue) where T : IHawkMessage
        {
            HawkNetReader reader = PopReader();
            try
            {
                reader.Replace(_byteArray, length);

                returnValue.Deserialize(reader);
            }
            catch (Exception ex)
            {//This should catch the BufferUnderFlow Exception.
                Debug.LogError(ex.ToString());
            }
            finally
            {
                PushReader(reader);
            }
        }

        #endregion

        #region Serialize utility
        static readonly object writerLock = new object();
        /// <summary>
        /// Pooled writers shared across threads. Access is guarded by writerLock, and the queue is
        /// refilled to InitWriters (50) on every pop.
        /// </summary>
        static Queue<HawkNetWriter> writers = new Queue<HawkNetWriter>();
        static int InitWriters = 50;

        static int InitReaders = 50;
        static readonly object readerLock = new object();
        static Queue<HawkNetReader> readers = new Queue<HawkNetReader>();
        #endregion
    }
}
