using System;
using System.Collections.Generic;
using UnityEngine;

namespace HawkNetworking
{
    /// <summary>
    /// Marks a serialized field as shown read-only in the inspector.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class HawkReadOnlyAttribute : PropertyAttribute
    {
    }

    public static class HawkListExtensions
    {
        /// <summary>
        /// Removes the item by moving the last element into its place: O(1), but the order of the
        /// list changes. Returns false when the item is not in the list.
        /// </summary>
        public static bool RemoveSwapBack<T>(this List<T> list, T item)
        {
            int index = list.IndexOf(item);
            if (index < 0)
            {
                return false;
            }

            list.RemoveAtSwapBack(index);
            return true;
        }

        /// <summary>
        /// Removes the element at index by moving the last element into its place.
        /// </summary>
        public static void RemoveSwapBack<T>(this List<T> list, int index)
        {
            list.RemoveAtSwapBack(index);
        }

        public static void RemoveAtSwapBack<T>(this List<T> list, int index)
        {
            int last = list.Count - 1;
            list[index] = list[last];
            list.RemoveAt(last);
        }
    }

    public static class HawkStringExtensions
    {
        /// <summary>
        /// A scene path's hash as host and clients agree on it: spawn, scene object and destroy
        /// messages carry it. string.GetHashCode is seeded per process on .NET, so two copies of
        /// the game would each hash a path differently; this one (FNV-1a over the characters) is
        /// the same in every process.
        /// </summary>
        public static int GetStableHashCode(this string value)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in value)
                {
                    hash = (hash ^ c) * 16777619;
                }
                return (int)hash;
            }
        }
    }
}
