using System;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

/// <summary>
/// The engine's part of a start, and no more: the registries filled with what the boot loads by
/// address or from Resources (Start/Prefabs.cs: prefabs built from the game's own classes, data), the
/// objects the first scene holds, then the frame loop until a frame count or until the game quits.
/// Usage: Start [--frames N] [--data FOLDER]
/// </summary>
public static partial class Program
{
    public static int Main(string[] args)
    {
        Run(args);
        // As the engine does when the game ends: the process ends, whatever threads the game's code
        // still runs (ThreadManager's worker waits for work forever).
        Environment.Exit(0);
        return 0;
    }

    /// <summary>Boots the game and runs its frames; returns the number of frames run.</summary>
    public static int Run(string[] args)
    {
        int frames = int.MaxValue;
        string dataPath = Path.Combine(Environment.CurrentDirectory, "PersistentData");
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--frames") frames = int.Parse(args[++i]);
            else if (args[i] == "--data") dataPath = Path.GetFullPath(args[++i]);
            else if (args[i] == "--network" && args[++i] == "lite")
            {
                // As a development build's bootstrap: the LiteNetLib transport, hosting and joining by IP.
                HawkNetworking.HawkNetworkManager.HawkNetworkManagerType = typeof(HawkNetworking.LiteNetworkManager);
                WobblyNetworkManager.HawkNetworkManagerType = typeof(WobblyNetworkManager);
            }
        }

        EngineLoop.Reset();
        Application.SetPersistentDataPath(dataPath);
        Debug.Log("Start: persistent data in " + dataPath);

        RegisterResources();
        RegisterAddressables();
        RegisterScenes();

        // The first scene: the game instance (its required components come with it), the event
        // system the UI singletons look for in the scene, and the loading sequence; woken together.
        SceneManager.WakeSceneObjects(
            GameInstanceObject(),
            SceneObject<ConstantEventSystem>("EventSystem"),
            SceneObject<LoadingScene>("LoadingScene"));

        int ran = EngineLoop.Run(frames);
        Debug.Log("Start: ran " + ran + " frames" + (Application.quitRequested ? ", the game quit" : "")
            + "; active scene '" + SceneManager.GetActiveScene().path + "'");
        return ran;
    }

    private static GameObject SceneObject<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<T>();
        return go;
    }

}
