/*
 * Draws a debug overlay of build, network, game, arcade and transform-sync statistics using
 * immediate-mode GUI. Layout is written for a 1920x1080 canvas and scaled to the real screen each
 * frame. Values that are costly or event-driven are prepared outside OnGUI: heap sizes are
 * refreshed as strings in Update, and packet counts are copied into fields by handlers that
 * OnEnable subscribes to network manager events and OnDisable removes. Each section takes the draw
 * position by reference and moves it down by the height of every label it draws, so sections stack
 * without overlapping.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Profiling;

public class GameInstanceDebug : MonoBehaviour
{
    /// <summary>
    /// Shared by every label; Awake sets white text and OnGUI resets the font size each frame.
    /// </summary>
    private GUIStyle style = new GUIStyle();

    /// <summary>
    /// Reference resolution that all layout coordinates are written in.
    /// </summary>
    private Vector2 nativeSize = new Vector2(1920, 1080);

    private string usedHeapStr = "";
    private string heapMaxStr = "";

    private Texture2D background;

    private void Awake()
    {
        // A single pixel set to half-transparent black, drawn as the box behind each label.
        background = new Texture2D(1, 1);
        background.name = "Game Instance Background";
        background.SetPixel(0, 0, new Color(0, 0, 0, 0.5f));

        style.normal.textColor = Color.white;
    }


    private void OnEnable()
    {
        // Cached once per enable; Game draws the traffic line only when this reference tests true.
        trafficManager = UnitySingleton<TrafficManager>.Instance;

        // These are static events, so the subscriptions must be removed in OnDisable, or the
        // handlers would keep writing into a disabled or destroyed component.
        WobblyNetworkManager.onPacketsTotalPerSecondUpdated += OnPacketsTotalPerSecondUpdated;

        WobblyNetworkManager.onPacketsTotalPerSecondBatchedUpdated += OnPacketsTotalPerSecondBatchedUpdated;
    }

    private void OnDisable()
    {
        WobblyNetworkManager.onPacketsTotalPerSecondUpdated -= OnPacketsTotalPerSecondUpdated;

        WobblyNetworkManager.onPacketsTotalPerSecondBatchedUpdated -= OnPacketsTotalPerSecondBatchedUpdated;
    }

    private void Update()
    {
        // Heap strings are formatted here rather than in OnGUI, which can run several times per
        // frame.
        HeapMemoryUpdate();
    }

    private void OnGUI()
    {
        // Scale factors from the reference canvas to the real screen; at 3840x2160 both are 2, so
        // a label placed at (10, 10) draws at (20, 20) pixels.
        Vector3 size = new Vector3(Screen.width / nativeSize.x, Screen.height / nativeSize.y, 1);
        GUI.matrix = Matrix4x4.TRS(new Vector3(0, 0, 0), Quaternion.identity, size);

        style.fontSize = 15;

        Vector2 labelSize;

        Vector2 position = new Vector2(10, 10);

        string buildVersion = ((uint)Steamworks.SteamClient.AppId == 420u ? "Pirate-" : "") + "EARLYACCESS-0.9.6.5-7b67a5e88b";
        Label(position, Application.productName + " " + buildVersion, style, out labelSize);
        position.y += labelSize.y + 30;

        Network(ref position);
        // labelSize still holds the title label's size here, since each section measures into its
        // own local, so every gap between sections is the title height plus 30.
        position.y += labelSize.y + 30;

        Game(ref position);
        position.y += labelSize.y + 30;

        Arcade(ref position);
        position.y += labelSize.y + 30;

        {
            Label(position, "--TRANSFORM SYNC--", style, out labelSize);
            position.y += labelSize.y;

            // The whole transform-sync block after its heading is skipped when the network manager
            // has no master transform sync.
            HawkMasterTransformSync masterTransformSync = WobblyNetworkManager.Instance.GetHawkMasterTransformSync();
            if(masterTransformSync)
            {
                Label(position, "SYNCED COUNT: " + masterTransformSync.GetSyncCount() + " / " + masterTransformSync.GetIteratorCount(), style, out labelSize);
                position.y += labelSize.y;

                Label(position, "SYNCED BYTES: " + masterTransformSync.GetServerSentBytes(), style, out labelSize);
                position.y += labelSize.y;

                Label(position, "UNIQUE ID: " + masterTransformSync.GetUniqueID(), style, out labelSize);
                position.y += labelSize.y;


                InterpolationBuffer<WorldTransformsSyncMessage> interpolationBuffer = masterTransformSync.GetInterpolationBuffer();
                // Buffer statistics are shown only when the sync object returns a buffer.
                if(interpolationBuffer != null)
                {
                    Label(position, "BUFFER MIN: " + interpolationBuffer.GetMinBuffer(), style, out labelSize);
                    position.y += labelSize.y;

                    Label(position, "BUFFER MAX: " + interpolationBuffer.GetMaxBuffer(), style, out labelSize);
                    position.y += labelSize.y;

                    Label(position, "BUFFER INITIAL FILL: " + interpolationBuffer.GetInitalFill(), style, out labelSize);
                    position.y += labelSize.y;

                    Label(position, "BUFFER COUNT: " + interpolationBuffer.Count, style, out labelSize);
                    position.y += labelSize.y;
                }
            }
        }

        // Restores the unscaled matrix so GUI drawn after this overlay in the same frame is not
        // scaled by it.
        GUI.matrix = Matrix4x4.identity;
    }

    private void Game(ref Vector2 position)
    {
        Vector2 labelSize;

        Label(position, "--GAME--", style, out labelSize);
        position.y += labelSize.y;

        // Each statistic is one label, and position moves down by that label's measured height.
        Label(position, "FPS: " + UnitySingleton<GameInstance>.Instance.GetFPS(), style, out labelSize);
        position.y += labelSize.y;

        if (trafficManager)
        {
            Label(position, "TRAFFIC COUNT: " + trafficManager.GetTrafficCount(), style, out labelSize);
            position.y += labelSize.y;
        }

        // Shows the strings last formatted by HeapMemoryUpdate, both in gigabytes.
        Label(position, "HEAP: " + usedHeapStr + " / " + heapMaxStr + " (GB)", style, out labelSize);
        position.y += labelSize.y;

        Label(position, "GRAPHICS MEMORY SIZE: " + SystemInfo.graphicsMemorySize + "(MB)", style, out labelSize);
        position.y += labelSize.y;

        // Converts the fixed timestep into ticks per second, e.g. 0.02 s gives 50.
        Label(position, "PHYSICS TICK: " + (1f / Time.fixedDeltaTime), style, out labelSize);
        position.y += labelSize.y;


        Label(position, "TERRAINS RENDERED: " + UnitySingleton<WobblyTerrainManager>.Instance.GetRendererdTerrains(), style, out labelSize);
        position.y += labelSize.y;

        Label(position, "SCENES PENDING: " + HawkSceneManager.GetAwaitingLoadingCount(), style, out labelSize);
        position.y += labelSize.y;

        LoadUnloadSceneData activeScene = HawkSceneManager.GetActiveSceneData();
        if(activeScene != null)
        {
            Label(position, "ACTIVE SCENE: " + activeScene.GetName(), style, out labelSize);
            position.y += labelSize.y;
        }

        // One line per player whose gameplay camera is listed in a sound room, naming the room
        // key; cameras that test false or have no player controller are skipped.
        foreach(var keyPair in UnitySingleton<WobblySoundRoomManager>.Instance.GetCamerasInRoom())
        {
            List<GameplayCamera> gameplayCameras = keyPair.Value;
            for (int i = 0; i < gameplayCameras.Count; i++)
            {
                GameplayCamera gameplayCamera = gameplayCameras[i];
                if (gameplayCamera)
                {
                    PlayerController playerController = gameplayCamera.GetPlayerController();
                    if(playerController)
                    {
                        Label(position, playerController.GetPlayerName() + "_SoundRoom: " + keyPair.Key, style, out labelSize);
                        position.y += labelSize.y;
                    }
                }
            }
        }


        //LOCAL PLAYER ONLY:
        foreach (PlayerController playerController in UnitySingleton<GameInstance>.Instance.GetPlayerControllers())
        {
            // Null entries and remote players are skipped, so only local players get a tunnel
            // line.
            if(playerController == null || !playerController.IsLocal())
            {
                continue;
            }

            GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
            if(gameplayCamera)
            {
                GameplayCameraTunnel gameplayCameraTunnel = gameplayCamera.GetGameplayCameraTunnel();
                // A tunnel line needs both a camera and its tunnel component; either one missing
                // means no line.
                if(gameplayCameraTunnel)
                {
                    Label(position, playerController.GetPlayerName() + " IsInTunnel: " + gameplayCameraTunnel.IsInTunnel() + " |   TunnelID: " + gameplayCameraTunnel.GetCurrentTunnelID(), style, out labelSize);
                    position.y += labelSize.y;
                }
            }
        }
    }

    private void Network(ref Vector2 position)
    {
        {
            Vector2 size;

            // The packet counts in this section come from fields filled by the event handlers, not
            // from a query made here.
            Label(position, "--NETWORK--", style, out size);
            position.y += size.y;

            Label(position, "IS HOST: " + WobblyNetworkManager.Instance.IsServer(), style, out size);
            position.y += size.y;

            Label(position, "IS JOINABLE: " + HawkNetworkManager.DefaultInstance.IsJoinable(), style, out size);
            position.y += size.y;

            Label(position, "PLAYERS COUNT: " + HawkNetworkManager.DefaultInstance.GetCurrentPlayerCount(), style, out size);
            position.y += size.y;


            Label(position, "SENT BYTES: " + WobblyNetworkManager.Instance.GetOutBytesPerSecond(), style, out size);
            position.y += size.y;

            Label(position, "RECIEVED BYTES: " + WobblyNetworkManager.Instance.GetInBytesPerSecond(), style, out size);
            position.y += size.y;

            Label(position, "PING: " + HawkNetworkManager.DefaultInstance.GetPing(), style, out size);
            position.y += size.y;

            Label(position, "OBJECT COUNT: " + HawkNetworkManager.DefaultInstance.GetNetworkObjects().Count, style, out size);
            position.y += size.y;
            Label(position, "OBJECT PEND COUNT: " + HawkNetworkManager.DefaultInstance.GetPendNetworkObjects().Count, style, out size);
            position.y += size.y;
            Label(position, "OBJECT PEND BEHAVIOURS COUNT: " + HawkNetworkManager.DefaultInstance.GetPendNetworkBehaviours().Count, style, out size);
            position.y += size.y;

            // Zero until the first per-second update event arrives; after that, the last reported
            // value.
            Label(position, "PACKET COUNT (SEC): " + totalPackets, style, out size);
            position.y += size.y;
            Label(position, "PACKET RELIABLE COUNT (SEC): " + reliablePackets, style, out size);
            position.y += size.y;
            Label(position, "PACKET UNRELIABLE COUNT (SEC): " + unreliablePackets, style, out size);
            position.y += size.y;

            Label(position, "BATCHED PACKET COUNT (SEC): " + totalBatchedPackets, style, out size);
            position.y += size.y;
            Label(position, "BATCHED PACKET RELIABLE COUNT (SEC): " + reliableBatchedPackets, style, out size);
            position.y += size.y;
            Label(position, "BATCHED PACKET UNRELIABLE COUNT (SEC): " + unreliableBatchedPackets, style, out size);
            position.y += size.y;

            Label(position, "PENDING SPAWNABLE OBJECTS COUNT : " + HawkNetworkManager.DefaultInstance.GetPendingSpawnableObjectsCount(), style, out size);
            position.y += size.y;

            // This last label does not advance position; OnGUI adds the gap after the section.
            Label(position, "HAS FLUSHED NETWORK : " + HawkNetworkManager.DefaultInstance.HasFlushed(), style, out size);
        }
    }

    private void Arcade(ref Vector2 position)
    {
        Vector2 size;

        Label(position, "--ARCADE--", style, out size);
        position.y += size.y;

        // The arcade mode is read only when an ArcadeInstance singleton already exists, so the
        // section may be just its heading; position is not advanced after the mode line either.
        if (UnitySingleton<ArcadeInstance>.InstanceExists)
        {
            Label(position, "ARCADE MODE: " + UnitySingleton<ArcadeInstance>.Instance.GetLobbyInstance().GetArcadeMode(), style, out size);
        }
    }




    private TrafficManager trafficManager;
    /// <summary>
    /// Measures the text with the given style, draws the background box and the text in the same
    /// rect, and returns the size so callers can advance their position by its height.
    /// </summary>
    private void Label(Vector2 position, string text, GUIStyle style, out Vector2 size)
    {
        size = style.CalcSize(new GUIContent(text));
        Rect rect = new Rect(position.x, position.y, size.x, size.y);
        GUI.Box(rect, background);
        GUI.Label(rect, text, style);
    }


    /// <summary>
    /// Latest per-second packet counts, written only by the two network event handlers and read by
    /// Network.
    /// </summary>
    private ulong totalPackets;
    private ulong reliablePackets;
    private ulong unreliablePackets;

    private ulong totalBatchedPackets;
    private ulong reliableBatchedPackets;
    private ulong unreliableBatchedPackets;

    /// <summary>
    /// Converts allocated and reserved heap bytes to gigabytes with two decimals. The first divide
    /// by 1000 is integer division on the long values, so bytes below a kilobyte are dropped before
    /// the float steps; e.g. 2,500,000,000 bytes becomes 2500000, then 2500, then 2.5, shown as
    /// 2.50.
    /// </summary>
    private void HeapMemoryUpdate()
    {
        float usedHeapSizeF = Profiler.GetTotalAllocatedMemoryLong() / 1000;
        // The maximum is the sum of unused reserved and total reserved memory.
        float maxHeapSizeF = (Profiler.GetTotalUnusedReservedMemoryLong() + Profiler.GetTotalReservedMemoryLong()) / 1000;

        usedHeapSizeF /= 1000; //To megabytes
        maxHeapSizeF /= 1000; //To megabytes

        usedHeapSizeF /= 1000; //To gigabytes
        maxHeapSizeF /= 1000; //To gigabytes

        usedHeapStr = string.Format("{0:f2}", usedHeapSizeF);
        heapMaxStr = string.Format("{0:f2}", maxHeapSizeF);
    }


    /// <summary>
    /// Copies the three counts exactly as reported; this overlay does no summing or averaging.
    /// </summary>
    private void OnPacketsTotalPerSecondUpdated(ulong totalPackets, ulong reliablePackets, ulong unreliablePackets)
    {
        this.totalPackets = totalPackets;
        this.reliablePackets = reliablePackets;
        this.unreliablePackets = unreliablePackets;
    }

    private void OnPacketsTotalPerSecondBatchedUpdated(ulong totalPacketsBatched, ulong reliablePacketsBatched, ulong unreliablePacketsBatched)
    {
        // Batched counts go into their own fields, shown under the batched labels.
        this.totalBatchedPackets = totalPacketsBatched;
        this.reliableBatchedPackets = reliablePacketsBatched;
        this.unreliableBatchedPackets = unreliablePacketsBatched;
    }
}
