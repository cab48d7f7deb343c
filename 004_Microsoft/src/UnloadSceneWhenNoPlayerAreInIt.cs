/*
 * Unloads the listed special scenes once no player has been inside this object's trigger for ten
 * seconds. `Update` resets a timestamp whenever players overlap, and unloads when the gap reaches
 * the limit. `Wait` can push the countdown back from outside.
 */
using HawkNetworking;
using System;
using UnityEngine;

[RequireComponent(typeof(WobblyPlayerCharacterTrigger))]
[RequireComponent(typeof(DestroyDynamicObjectOnDestroy))]
[RequireComponent(typeof(DestroyVehiclesOnDestroy))]
public class UnloadSceneWhenNoPlayerAreInIt : MonoBehaviour
{
    private const float UnloadSceneSecondsWhenNoPlayers = 10f;

    [SerializeField] private string[] sceneNames;
    private WobblyPlayerCharacterTrigger characterTrigger;
    private float time;

    private void Start()
    {
        // Only the server counts down; clients disable the component, so their `Update` never
        // runs.
        enabled = HawkNetworkManager.DefaultInstance.IsServer();

        characterTrigger = GetComponent<WobblyPlayerCharacterTrigger>();
        time = Time.time;
    }

    private void Update()
    {
        if (characterTrigger.GetOverlappingPlayers().Count > 0)
        {
            time = Time.time;
            return;
        }

        // For example, if the last player leaves at t = 100, the scenes unload on the first frame
        // with `Time.time` ≥ 110.
        if ((Time.time - time) >= UnloadSceneSecondsWhenNoPlayers)
        {
            UnloadScene();
            // Disabling stops `Update`, so the scenes are unloaded only once.
            enabled = false;
        }
    }

    private void UnloadScene()
    {
        if (WorldManager.Instance)
        {
            for (int i = 0; i < sceneNames.Length; i++)
                WorldManager.Instance.UnloadSpecialScene(sceneNames[i]);
        }
    }

    /// <summary>
    /// Restarts the ten-second countdown from now without needing a player present.
    /// </summary>
    public void Wait()
    {
        time = Time.time;
    }

    public bool ContainsSceneName(string sceneName)
    {
        return Array.IndexOf(sceneNames, sceneName) != -1;
    }
}
