// Stand-in for Unity.Profiling (ProfilerMarker, ProfilerCategory): plain, nothing is recorded.
using System;

namespace Unity.Profiling
{
    public partial struct ProfilerCategory
    {
        private readonly string m_Name;

        public ProfilerCategory(string categoryName)
        {
            m_Name = categoryName;
        }

        public string Name => m_Name;

        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");
    }

    public partial struct ProfilerMarker
    {
        private readonly string m_Name;

        public ProfilerMarker(string name)
        {
            m_Name = name;
        }

        /// <summary>
        /// The category is dropped, where Unity files the marker under it.
        /// </summary>
        public ProfilerMarker(ProfilerCategory category, string name)
        {
            m_Name = name;
        }

        public void Begin()
        {
        }

        public void End()
        {
        }

        public AutoScope Auto() => default;

        public partial struct AutoScope : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
