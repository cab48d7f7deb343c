/*
 * Settings asset for one kind of water: a post-processing data reference, splash particle prefabs,
 * and a character color override, all read through getters.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "WaterDataScriptableObject", menuName = "ScriptableObjects/Data/WaterDataScriptableObject", order = 1)]
public class WaterDataScriptableObject : ScriptableObject
{
    [SerializeField] private PostProcessingProfileData postProcessingData;

    /// <summary>
    /// The getter returns this stored array, not a copy.
    /// </summary>
    [SerializeField] private BaseParticle[] splashParticlePrefabs;

    [SerializeField] private bool bOverrideCharacterColor;
    [SerializeField] private Color overrideCharacterColor;


    public PostProcessingProfileData GetPostProcessingData()
    {
        return postProcessingData;
    }

    public BaseParticle[] GetSplashParticlePrefabs()
    {
        return splashParticlePrefabs;
    }

    /// <summary>
    /// The color getter ignores this flag, so the two values are read separately.
    /// </summary>
    public bool IsOverrideCharacterColor()
    {
        return bOverrideCharacterColor;
    }

    public Color GetOverrideCharacterColor()
    {
        return overrideCharacterColor;
    }
}
