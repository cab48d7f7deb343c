// Stand-in for the Unity engine (VideoModule: UnityEngine.Video VideoPlayer, VideoClip): plain; no video is decoded; play state, clip and time are held.
namespace UnityEngine.Video
{
    public partial class VideoClip : Object
    {
        public double length { get; set; }
    }

    public partial class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public event EventHandler loopPointReached;

        public VideoClip clip { get; set; }
        public double time { get; set; }
        public bool isPlaying { get; private set; }
        public double length => clip != null ? clip.length : 0d;

        // Nothing is decoded, so there is no frame to show.
        public Texture texture => null;

        public void Play() => isPlaying = clip != null;

        public void Stop()
        {
            isPlaying = false;
            time = 0d;
        }
    }
}
