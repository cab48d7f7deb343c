/*
 * Implements the minimap creator callbacks with empty pre and post hooks and keeps a serialized
 * array of scene names.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class MinimapCreateHideScenes : MonoBehaviour, IMinimapCreatorCallback
{
    [SerializeField]
    private string[] scenes;

    public void OnPreMinimapCreate()
    {
    }

    public void OnPostMinimapCreate()
    {
    }
}
