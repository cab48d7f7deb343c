/*
 * Editor-created asset for one spawnable prop: the addressable prefab to spawn and a texture
 * reference.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(fileName = "SandboxMenuPropScriptableObject", menuName = "ScriptableObjects/Arcade/Sandbox/Menu/SandboxMenuPropScriptableObject", order = 1)]
public class SandboxMenuPropScriptableObject : ScriptableObject
{
    [SerializeField]
    private AssetReference propPrefab;

    [SerializeField]
    private AssetReference propTexture;

    public AssetReference GetPropPrefab()
    {
        return propPrefab;
    }

    public AssetReference GetPropTexture()
    {
        return propTexture;
    }

    /// <summary>
    /// True when the prefab reference is set and its runtime key is valid; SandboxManager applies
    /// the same test when building its allow-list.
    /// </summary>
    public bool IsValid()
    {
        return propPrefab != null && propPrefab.RuntimeKeyIsValid();
    }
}
