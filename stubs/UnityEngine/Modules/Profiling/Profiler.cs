// Stand-in for the Unity engine (UnityEngine.Profiling.Profiler): plain; memory figures come from the .NET runtime's managed heap.
namespace UnityEngine.Profiling
{
    public static partial class Profiler
    {
        public static long GetTotalAllocatedMemoryLong() => System.GC.GetTotalMemory(false);

        public static long GetTotalReservedMemoryLong() => System.GC.GetGCMemoryInfo().HeapSizeBytes;

        public static long GetTotalUnusedReservedMemoryLong() => System.Math.Max(0L, GetTotalReservedMemoryLong() - GetTotalAllocatedMemoryLong());
    }
}
