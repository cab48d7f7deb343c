// Stand-in for Unity.Collections (NativeArray, Allocator, NativeArrayOptions): real, backed by a managed array; Dispose releases it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1
    }

    public partial struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        private T[] m_Buffer;
        private byte[] m_Bytes;
        private int m_Offset;
        private int m_Length;

        /// <summary>
        /// The allocator and options are ignored: the memory is always zeroed, and
        /// Allocator.Invalid or None is accepted, where Unity throws for them.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            m_Buffer = new T[length];
            m_Bytes = null;
            m_Offset = 0;
            m_Length = length;
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            m_Buffer = (T[])array.Clone();
            m_Bytes = null;
            m_Offset = 0;
            m_Length = array.Length;
        }

        // Stand-in only: a live view of raw bytes another stand-in owns (a texture's texels).
        internal NativeArray(byte[] bytes, int length)
        {
            m_Buffer = null;
            m_Bytes = bytes;
            m_Offset = 0;
            m_Length = length;
        }

        public bool IsCreated => m_Buffer != null || m_Bytes != null;

        public int Length => m_Length;

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                if (m_Bytes != null) return MemoryMarshal.Read<T>(m_Bytes.AsSpan(index * Unsafe.SizeOf<T>()));
                return m_Buffer[m_Offset + index];
            }
            set
            {
                CheckIndex(index);
                if (m_Bytes != null)
                {
                    MemoryMarshal.Write(m_Bytes.AsSpan(index * Unsafe.SizeOf<T>()), in value);
                    return;
                }
                m_Buffer[m_Offset + index] = value;
            }
        }

        private void CheckIndex(int index)
        {
            if (!IsCreated) throw new ObjectDisposedException("The NativeArray has been deallocated.");
            if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
        }

        public void Dispose()
        {
            m_Buffer = null;
            m_Bytes = null;
            m_Length = 0;
        }

        public void CopyFrom(T[] array)
        {
            if (array.Length != m_Length) throw new ArgumentException("source and destination length must be the same");
            for (int i = 0; i < m_Length; i++) this[i] = array[i];
        }

        public void CopyFrom(NativeArray<T> array)
        {
            if (array.Length != m_Length) throw new ArgumentException("source and destination length must be the same");
            for (int i = 0; i < m_Length; i++) this[i] = array[i];
        }

        public void CopyTo(T[] array)
        {
            // The lengths are not compared: a shorter array throws IndexOutOfRangeException
            // partway through, and a longer one keeps its extra elements, where Unity throws
            // ArgumentException when the lengths differ.
            for (int i = 0; i < m_Length; i++) array[i] = this[i];
        }

        public T[] ToArray()
        {
            T[] array = new T[m_Length];
            CopyTo(array);
            return array;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < m_Length; i++)
            {
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => m_Buffer == other.m_Buffer && m_Bytes == other.m_Bytes && m_Offset == other.m_Offset && m_Length == other.m_Length;

        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);

        public override int GetHashCode() => (m_Buffer?.GetHashCode() ?? 0) ^ (m_Bytes?.GetHashCode() ?? 0) ^ m_Offset;
    }
}
