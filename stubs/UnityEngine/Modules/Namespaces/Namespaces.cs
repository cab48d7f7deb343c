// Stand-in for the Unity engine namespaces the project imports and uses nothing from (LowLevel, UIElements, SocialPlatforms, Jobs, ParticleSystemJobs): plain, one type each so that the imports resolve.
namespace UnityEngine.LowLevel
{
    public partial class PlayerLoop
    {
    }
}

namespace UnityEngine.UIElements
{
    public partial class VisualElement
    {
    }
}

namespace UnityEngine.SocialPlatforms
{
    public partial interface ILocalUser
    {
    }
}

namespace UnityEngine.Jobs
{
    public partial interface IJobParallelForTransform
    {
    }
}

namespace UnityEngine.ParticleSystemJobs
{
    public partial interface IJobParticleSystem
    {
    }
}
