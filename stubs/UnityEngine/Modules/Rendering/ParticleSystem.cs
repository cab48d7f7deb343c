// Stand-in for the Unity engine (ParticleSystemModule: ParticleSystem and its modules): plain, no particles are simulated; Play/Stop/Emit/Clear and module settings are held as state.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopAction
    {
        None = 0,
        Disable = 1,
        Destroy = 2,
        Callback = 3
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public enum ParticleSystemCollisionQuality
    {
        High = 0,
        Medium = 1,
        Low = 2
    }

    public partial class ParticleSystemRenderer : Renderer
    {
    }

    public partial struct ParticleCollisionEvent
    {
        public Vector3 intersection { get; set; }
        public Vector3 normal { get; set; }
        public Vector3 velocity { get; set; }
        public Component colliderComponent { get; set; }
    }

    public static partial class ParticlePhysicsExtensions
    {
        public static int GetCollisionEvents(this ParticleSystem ps, GameObject go, List<ParticleCollisionEvent> collisionEvents) => ps.GetCollisionEvents(go, collisionEvents);
    }

    public partial class ParticleSystem : Component
    {
        [SerializeField] private bool m_Looping = true;
        /// <summary>
        /// Prewarm is only stored; nothing is simulated ahead when Play is called.
        /// </summary>
        [SerializeField] private bool m_Prewarm;
        [SerializeField] private float m_Duration = 5f;
        [SerializeField] private MinMaxCurve m_StartLifetime = new MinMaxCurve(5f);
        [SerializeField] private MinMaxGradient m_StartColor = new MinMaxGradient(Color.white);
        [SerializeField] private ParticleSystemStopAction m_StopAction;
        [SerializeField] private bool m_EmissionEnabled = true;
        [SerializeField] private float m_ColliderForce;
        [SerializeField] private float m_RadiusScale = 1f;
        [SerializeField] private ParticleSystemCollisionQuality m_CollisionQuality;
        [SerializeField] private MinMaxGradient m_TrailColorOverLifetime = new MinMaxGradient(Color.white);
        [SerializeField] private List<Component> m_TriggerColliders = new List<Component>();

        private bool m_Playing;
        private float m_PlayStart;
        private int m_ParticleCount;

        public partial struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                this.color = color;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                color = Color.white;
                this.gradient = gradient;
            }

            public Color color { get; set; }
            public Gradient gradient { get; set; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);

            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public partial struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                constantMin = constant;
                constantMax = constant;
            }

            public float constantMin { get; set; }
            public float constantMax { get; set; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct MainModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal MainModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public bool loop
            {
                get => m_ParticleSystem.m_Looping;
                set => m_ParticleSystem.m_Looping = value;
            }

            public bool prewarm
            {
                get => m_ParticleSystem.m_Prewarm;
                set => m_ParticleSystem.m_Prewarm = value;
            }

            public float duration
            {
                get => m_ParticleSystem.m_Duration;
                set => m_ParticleSystem.m_Duration = value;
            }

            public MinMaxCurve startLifetime
            {
                get => m_ParticleSystem.m_StartLifetime;
                set => m_ParticleSystem.m_StartLifetime = value;
            }

            public MinMaxGradient startColor
            {
                get => m_ParticleSystem.m_StartColor;
                set => m_ParticleSystem.m_StartColor = value;
            }

            public ParticleSystemStopAction stopAction
            {
                get => m_ParticleSystem.m_StopAction;
                set => m_ParticleSystem.m_StopAction = value;
            }
        }

        public partial struct EmissionModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal EmissionModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public bool enabled
            {
                get => m_ParticleSystem.m_EmissionEnabled;
                set => m_ParticleSystem.m_EmissionEnabled = value;
            }
        }

        public partial struct CollisionModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal CollisionModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public float colliderForce
            {
                get => m_ParticleSystem.m_ColliderForce;
                set => m_ParticleSystem.m_ColliderForce = value;
            }

            public float radiusScale
            {
                get => m_ParticleSystem.m_RadiusScale;
                set => m_ParticleSystem.m_RadiusScale = value;
            }

            public ParticleSystemCollisionQuality quality
            {
                get => m_ParticleSystem.m_CollisionQuality;
                set => m_ParticleSystem.m_CollisionQuality = value;
            }
        }

        public partial struct TriggerModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal TriggerModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public void AddCollider(Component collider)
            {
                if (!m_ParticleSystem.m_TriggerColliders.Contains(collider)) m_ParticleSystem.m_TriggerColliders.Add(collider);
            }

            public void RemoveCollider(Component collider) => m_ParticleSystem.m_TriggerColliders.Remove(collider);
        }

        public partial struct TrailModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal TrailModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public MinMaxGradient colorOverLifetime
            {
                get => m_ParticleSystem.m_TrailColorOverLifetime;
                set => m_ParticleSystem.m_TrailColorOverLifetime = value;
            }
        }

        public partial struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 rotation3D { get; set; }
            public Color32 startColor { get; set; }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public TriggerModule trigger => new TriggerModule(this);
        public TrailModule trails => new TrailModule(this);

        // A looping system plays until stopped; a one-shot one for its duration.
        public bool isPlaying => m_Playing && (m_Looping || Time.time < m_PlayStart + m_Duration);

        /// <summary>
        /// Unlike Unity, whose IsAlive stays true while emitted particles remain, only the playing
        /// state counts here; m_ParticleCount is never read.
        /// </summary>
        public bool IsAlive(bool withChildren = true)
        {
            if (isPlaying) return true;
            if (withChildren)
            {
                foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>())
                {
                    if (child != this && child.isPlaying) return true;
                }
            }
            return false;
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren)
            {
                yield return this;
                yield break;
            }
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>()) yield return ps;
        }

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                if (ps.isPlaying) continue;
                ps.m_Playing = true;
                ps.m_PlayStart = Time.time;
            }
        }

        /// <summary>
        /// No stop action runs here: Unity disables, destroys or calls back per stopAction once a
        /// stopped system has no particles left, but m_StopAction is only stored.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.m_Playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.m_ParticleCount = 0;
            }
        }

        /// <summary>
        /// Pausing only clears the playing flag, so a later Play restarts the duration timer from
        /// Time.time, whereas Unity resumes a paused system where it left off.
        /// </summary>
        public void Pause(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) ps.m_Playing = false;
        }

        public void Clear(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) ps.m_ParticleCount = 0;
        }

        public void Emit(int count)
        {
            m_ParticleCount += count;
        }

        /// <summary>
        /// emitParams is ignored here; only the count is added.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            m_ParticleCount += count;
        }

        // No particles are simulated, so none collide.
        public int GetCollisionEvents(GameObject go, List<ParticleCollisionEvent> collisionEvents)
        {
            collisionEvents.Clear();
            return 0;
        }
    }
}
