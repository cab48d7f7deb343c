using System;
using System.IO;
using Game.Tests.Networking;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;

public class StartFlowTests
{
    [Fact]
    public void Explore() => Game.Tests.Isolated.Run(typeof(StartFlowTests), nameof(ExploreBody));

    private static void ExploreBody()
    {
        string data = Path.Combine(Path.GetTempPath(), "flow-test-" + Guid.NewGuid().ToString("N"));
        NetTest.CaptureErrors();
        Program.Run(new[] { "--frames", "600", "--data", data });
        Console.WriteLine("SCENE " + SceneManager.GetActiveScene().path + " errors: " + string.Join(" | ", NetTest.Errors));
        Press("MainMenu-Canvas/MainMenu/Content/Play");
        Press("World-Canvas/Solo");
        NetTest.PumpFrames(30);
        Console.WriteLine("after solo errors: " + string.Join(" | ", NetTest.Errors));
        typeof(GameInstance).GetField("tutorialMissionid", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(GameInstance.Instance, Guid.NewGuid().ToString());
        SaveGameManager.Instance.SetActiveSlot(x => { }, 1);
        NetTest.PumpFrames(10);
        GameInstance.Instance.Play(false, LoadScene.WobblyIsland, WobblyNetworkFilter.Game, true);
        NetTest.PumpFrames(300);
        Console.WriteLine("SCENE " + SceneManager.GetActiveScene().path + " scenes " + SceneManager.sceneCount + " errors: " + string.Join(" | ", NetTest.Errors));
        foreach (var b in UnityEngine.Object.FindObjectsOfType<PlayerController>()) Console.WriteLine("PC " + PathOf(b.transform));
        foreach (var b in UnityEngine.Object.FindObjectsOfType<PlayerCharacter>()) Console.WriteLine("CH " + PathOf(b.transform) + b.transform.position);
        NetTest.CaptureErrors();
        Application.logMessageReceived += (c, st, t) => Console.WriteLine("LOG " + t + " " + c + (t == LogType.Error ? st : ""));
        WobblyNetworkManager.Instance?.Disconnect();
        GameInstance.Instance.Load(LoadScene.MainMenu);
        NetTest.PumpFrames(300);
        Console.WriteLine("SCENE " + SceneManager.GetActiveScene().path + " scenes " + SceneManager.sceneCount + " errors: " + string.Join(" | ", NetTest.Errors));
        foreach (var b in UnityEngine.Object.FindObjectsOfType<Button>()) Console.WriteLine("BUTTON " + PathOf(b.transform));
        NetTest.CaptureErrors();
        Press("MainMenu-Canvas/MainMenu/Content/Arcade");
        Press("Arcade-Canvas/Host");
        NetTest.PumpFrames(30);
        SaveGameManager.Instance.SetActiveSlot(x => { }, 1);
        NetTest.PumpFrames(10);
        GameInstance.Instance.Play(true, LoadScene.Arcade_Lobby, WobblyNetworkFilter.Arcade);
        NetTest.PumpFrames(300);
        Console.WriteLine("SCENE " + SceneManager.GetActiveScene().path + " scenes " + SceneManager.sceneCount + " errors: " + string.Join(" | ", NetTest.Errors));
        
    }

    static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

    private static void Press(string path)
    {
        GameObject go = GameObject.Find(path);
        Assert.True(go != null, "no " + path);
        ExecuteEvents.Execute(go, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
        NetTest.PumpFrames(2);
    }
}
