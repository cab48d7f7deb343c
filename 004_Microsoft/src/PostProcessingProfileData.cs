/*
 * Asset holding several post-processing profiles set in the inspector, of which GetProfile returns
 * defaultProfile. WaterDataScriptableObject refers to one of these assets.
 */
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

[CreateAssetMenu(fileName = "PostProcessingProfileData", menuName = "ScriptableObjects/Data/PostProcessingProfileData", order = 1)]
public class PostProcessingProfileData : ScriptableObject
{
    [SerializeField] private PostProcessProfile defaultProfile;
    [SerializeField] private PostProcessProfile xboxOneProfile;
    [SerializeField] private PostProcessProfile xboxSeriesProfile;
    [SerializeField] private PostProcessProfile playStation4Profile;
    [SerializeField] private PostProcessProfile playStation5Profile;

    public PostProcessProfile GetProfile()
    {
        return defaultProfile;
    }
}
