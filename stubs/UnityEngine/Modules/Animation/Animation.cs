// Stand-in for the Unity engine (AnimationModule: the legacy UnityEngine.Animation): plays named clips as held state; a clip 'plays' for its length.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Animation : Behaviour
    {
        [SerializeField] private AnimationClip m_Animation;
        [SerializeField] private List<AnimationClip> m_Animations = new List<AnimationClip>();

        private AnimationClip m_Playing;
        private float m_PlayStart;
        private readonly List<AnimationClip> m_Queue = new List<AnimationClip>();

        public AnimationClip clip
        {
            get => m_Animation;
            set => m_Animation = value;
        }

        public AnimationClip GetClip(string name)
        {
            foreach (AnimationClip c in m_Animations)
            {
                if (c != null && c.name == name) return c;
            }
            return m_Animation != null && m_Animation.name == name ? m_Animation : null;
        }

        private void Advance()
        {
            // Every clip ends after one length here, whatever its wrap mode, where Unity keeps a
            // looping clip playing.
            while (m_Playing != null && Time.time >= m_PlayStart + m_Playing.length)
            {
                float end = m_PlayStart + m_Playing.length;
                if (m_Queue.Count > 0)
                {
                    m_Playing = m_Queue[0];
                    m_Queue.RemoveAt(0);
                }
                else
                {
                    m_Playing = null;
                }
                m_PlayStart = end;
            }
        }

        public bool isPlaying
        {
            get
            {
                Advance();
                return m_Playing != null;
            }
        }

        public bool IsPlaying(string name)
        {
            Advance();
            return m_Playing != null && m_Playing.name == name;
        }

        private bool StartClip(AnimationClip c)
        {
            if (c == null) return false;
            m_Queue.Clear();
            m_Playing = c;
            m_PlayStart = Time.time;
            return true;
        }

        public bool Play() => StartClip(m_Animation);

        public bool Play(string animation)
        {
            AnimationClip c = GetClip(animation);
            if (c == null) Debug.LogError("The animation state " + animation + " could not be played because it couldn't be found!");
            return StartClip(c);
        }

        /// <summary>
        /// The fade length is ignored, so the named clip starts at once and the queue is cleared,
        /// where Unity blends it in over fadeLength seconds.
        /// </summary>
        public void CrossFade(string animation, float fadeLength = 0.3f) => Play(animation);

        public void PlayQueued(string animation)
        {
            AnimationClip c = GetClip(animation);
            if (c == null) return;
            Advance();
            if (m_Playing == null)
            {
                StartClip(c);
            }
            else
            {
                m_Queue.Add(c);
            }
        }

        public void Stop()
        {
            m_Queue.Clear();
            m_Playing = null;
        }

        public void Rewind()
        {
            if (m_Playing != null) m_PlayStart = Time.time;
        }

        /// <summary>
        /// Empty in this stub, where Unity samples the current animation state onto the animated
        /// objects.
        /// </summary>
        public void Sample()
        {
        }
    }
}
