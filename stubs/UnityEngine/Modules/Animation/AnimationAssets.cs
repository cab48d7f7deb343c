// Stand-in for the Unity engine (AnimationModule: AnimationClip, RuntimeAnimatorController, StateMachineBehaviour): plain assets, held as given;
// a controller holds its states with their behaviours and their transitions on bool parameters.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AnimationClip : Object
    {
        // Unity computes the length from the curves; the stand-in holds it (a test may set it).
        public float length { get; set; }
    }

    public partial class RuntimeAnimatorController : Object
    {
        // Stand-in only: the controller asset's states, the first its default state, as the start or a test fills them.
        public readonly List<State> states = new List<State>();

        // Stand-in only: a state with its behaviours, and its transitions, each taken when a bool parameter holds the value.
        public sealed class State
        {
            public string name;
            public StateMachineBehaviour[] behaviours = new StateMachineBehaviour[0];
            public readonly List<(string parameter, bool value, State to)> transitions = new List<(string parameter, bool value, State to)>();
        }
    }

    public abstract partial class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
        }

        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
        }

        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
        }

        public virtual void OnStateMachineEnter(Animator animator, int stateMachinePathHash)
        {
        }

        public virtual void OnStateMachineExit(Animator animator, int stateMachinePathHash)
        {
        }
    }
}
