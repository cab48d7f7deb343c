// Stand-in for the Unity Localization package (UnityEngine.Localization.Metadata): the metadata marker interface.
namespace UnityEngine.Localization.Metadata
{
    public interface IMetadata
    {
    }
}
