// Stand-in for the Unity engine (AnimationModule: UnityEngine.Animations ParentConstraint, ConstraintSource): plain; sources are held, the constraint is not evaluated.
using System.Collections.Generic;

namespace UnityEngine.Animations
{
    public partial struct ConstraintSource
    {
        public Transform sourceTransform { get; set; }
        public float weight { get; set; }
    }

    public partial class ParentConstraint : Behaviour
    {
        [SerializeField] private List<ConstraintSource> m_Sources = new List<ConstraintSource>();

        public bool constraintActive { get; set; }

        public int AddSource(ConstraintSource source)
        {
            m_Sources.Add(source);
            return m_Sources.Count - 1;
        }

        public void RemoveSource(int index) => m_Sources.RemoveAt(index);
    }
}
