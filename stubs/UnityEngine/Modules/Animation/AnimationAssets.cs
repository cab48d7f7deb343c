// Stand-in for the Unity engine (AnimationModule: AnimationClip, RuntimeAnimatorController, StateMachineBehaviour): plain assets, held as given.
namespace UnityEngine
{
    public partial class AnimationClip : Object
    {
        // Unity computes the length from the curves; the stand-in holds it (a test may set it).
        public float length { get; set; }
    }

    public partial class RuntimeAnimatorController : Object
    {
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
