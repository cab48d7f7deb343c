// Stand-in for Unity.Collections (ListExtensions): removing from a List by moving its last element into the hole.
using System.Collections.Generic;

namespace Unity.Collections
{
    public static partial class ListExtensions
    {
        public static void RemoveAtSwapBack<T>(this List<T> list, int index)
        {
            int last = list.Count - 1;
            list[index] = list[last];
            list.RemoveAt(last);
        }
    }
}
