// Stand-in for Unity.Collections (NativeList): real, backed by a managed list; Dispose releases it.
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    public partial struct NativeList<T> : IDisposable where T : struct
    {
        private List<T> m_List;

        public NativeList(Allocator allocator) : this(1, allocator)
        {
        }

        /// <summary>
        /// The allocator is ignored; memory is managed, where Unity allocates native memory.
        /// </summary>
        public NativeList(int initialCapacity, Allocator allocator)
        {
            m_List = new List<T>(initialCapacity);
        }

        public bool IsCreated => m_List != null;

        public int Length => m_List.Count;

        public T this[int index]
        {
            get => m_List[index];
            set => m_List[index] = value;
        }

        public void Add(in T value) => m_List.Add(value);

        public void Clear() => m_List.Clear();

        public void RemoveAt(int index) => m_List.RemoveAt(index);

        public int IndexOf(T value) => m_List.IndexOf(value);

        public void Dispose() => m_List = null;
    }
}
