/*
 * Keeps returned arrays in stacks keyed by their length, with one lock around the dictionary and
 * stacks; a new array is allocated outside it. Rented arrays come back as they were returned, not
 * cleared, and the pool has no size limit.
 */
using System;
using System.Collections.Generic;

namespace HawkNetworking
{
    /// <summary>
    /// Pool of byte arrays in power-of-two sizes. RentBuffer returns a segment of exactly the
    /// asked size at offset 0; ReturnBuffer puts its array back. Thread safe.
    /// </summary>
    public static class HawkBufferRent
    {
        private static readonly object poolLock = new object();
        private static readonly Dictionary<int, Stack<byte[]>> pool = new Dictionary<int, Stack<byte[]>>();

        private static int BucketSize(int size)
        {
            // Smallest power of two, at least 64, that fits size: 100 gives 128, 64 gives 64, 0
            // gives 64.
            int bucket = 64;
            while (bucket < size)
            {
                bucket <<= 1;
            }
            return bucket;
        }

        public static ArraySegment<byte> RentBuffer(int size)
        {
            int bucket = BucketSize(size);
            byte[] array = null;
            lock (poolLock)
            {
                if (pool.TryGetValue(bucket, out var stack) && stack.Count > 0)
                {
                    array = stack.Pop();
                }
            }

            if (array == null)
            {
                array = new byte[bucket];
            }

            // The count is the asked size, not the bucket, so the spare tail stays hidden; a
            // negative size makes this constructor throw.
            return new ArraySegment<byte>(array, 0, size);
        }

        public static void ReturnBuffer(ArraySegment<byte> segment)
        {
            var array = segment.Array;
            // Only power-of-two lengths of 64 or more pass: a 100-byte array maps to 128 and is
            // dropped. The segment's offset and count are ignored, and the whole array is pooled.
            if (array == null || array.Length != BucketSize(array.Length))
            {
                return;
            }

            lock (poolLock)
            {
                if (!pool.TryGetValue(array.Length, out var stack))
                {
                    stack = new Stack<byte[]>();
                    pool.Add(array.Length, stack);
                }
                stack.Push(array);
            }
        }
    }
}
