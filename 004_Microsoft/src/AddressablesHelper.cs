using UnityEngine;
using UnityEngine.AddressableAssets;

public static class AddressablesHelper
{
    /// <summary>
    /// Releases an object that Addressables instantiated, which destroys it; any other object is
    /// destroyed plainly.
    /// </summary>
    public static void DestroyRelease(GameObject gameObject)
    {
        if (!gameObject)
        {
            return;
        }
        if (!Addressables.ReleaseInstance(gameObject))
        {
            Object.Destroy(gameObject);
        }
    }
}
