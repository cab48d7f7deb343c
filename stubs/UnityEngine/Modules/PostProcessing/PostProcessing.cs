// Stand-in for Unity's post-processing stack (UnityEngine.Rendering.PostProcessing): plain; no effect is rendered; volumes, layers and profiles hold their settings.
namespace UnityEngine.Rendering.PostProcessing
{
    public partial class PostProcessProfile : ScriptableObject
    {
    }

    public sealed partial class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile sharedProfile;
    }

    public sealed partial class SubpixelMorphologicalAntialiasing
    {
        public enum Quality
        {
            Low = 0,
            Medium = 1,
            High = 2
        }

        public Quality quality = Quality.High;
    }

    public sealed partial class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing
        {
            None = 0,
            FastApproximateAntialiasing = 1,
            SubpixelMorphologicalAntialiasing = 2,
            TemporalAntialiasing = 3
        }

        public LayerMask volumeLayer;
        public Antialiasing antialiasingMode;
        public SubpixelMorphologicalAntialiasing subpixelMorphologicalAntialiasing = new SubpixelMorphologicalAntialiasing();

        // The project's build of the stack carries this flag: set when the volume's effects must be rebuilt.
        public bool bEffectsDirty;

        public void ResetHistory()
        {
        }
    }
}
