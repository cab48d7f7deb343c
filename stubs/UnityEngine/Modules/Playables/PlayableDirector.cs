// Stand-in for the Unity engine (DirectorModule: UnityEngine.Playables PlayableDirector, PlayableAsset): plain; no timeline is evaluated; play state and times are held.
namespace UnityEngine.Playables
{
    public abstract partial class PlayableAsset : ScriptableObject
    {
        public virtual double duration => 0d;
    }

    public partial class PlayableDirector : Behaviour
    {
        public PlayableAsset playableAsset { get; set; }
        public double time { get; set; }
        public double initialTime { get; set; }
        public double duration => playableAsset != null ? playableAsset.duration : 0d;

        public void Play() => time = initialTime;

        public void Evaluate()
        {
        }

        public void DeferredEvaluate()
        {
        }
    }
}
