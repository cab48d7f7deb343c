/*
 * Runs a networked jukebox: a playlist FMOD event starts at network start and keeps playing, and
 * its MusicPlaylist parameter picks the track. Local players who enter through
 * ActionEnterExitInteract get an addressable UI on their gameplay canvas, plus a testing sound
 * that plays while at least one local player is inside. A track change goes from
 * ClientSetSong(int) to the server, which relays it to all clients. Each client clamps the number
 * to the song range and updates the parameter and change sound only when it differs. UI instances
 * are tracked per controller, and loads that finish late are handled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using HawkNetworking;
using FMODUnity;

[RequireComponent(typeof(ActionEnterExitInteract))]
public class JukeBox : HawkNetworkBehaviour
{
    /// <summary>
    /// FMOD parameter name used both when starting the playlist and when switching tracks.
    /// </summary>
    private const string MusicParamter = "MusicPlaylist";
    private byte RPC_SERVER_SET_SONG;
    private byte RPC_CLIENT_SET_SONG;

    [SerializeField]
    private AssetReference uiPrefab;
    [SerializeField]
    [EventRef]
    private string playlistSound = "event:/Music/Music_ArcadeLobby_2D_Broadcaster";
    [SerializeField]
    [EventRef]
    private string testingSound = "event:/Music/Music_ArcadeLobby_3D_Emitter_Arcade";
    [SerializeField]
    [EventRef]
    private string changeMusicSoundOneshot = "event:/Objects/Arcade/Objects_Arcade_Lobby_JukeBox_ChangeTrack";
    /// <summary>
    /// Track sent to the playlist on start and kept in sync by the RPCs; clamped in the editor and
    /// on every received change.
    /// </summary>
    [SerializeField]
    private int songCurrentNumber = 0;
    [SerializeField]
    private int songRangeMin = 0;
    [SerializeField]
    private int songRangeMax = 26;
    [SerializeField]
    private BaseParticle[] musicParticlesInstances;

    [SerializeField]
    private SoundRoomData soundRoomData;

    /// <summary>
    /// Maps each local controller to its UI object; a null value means the UI load is still in
    /// flight.
    /// </summary>
    private Dictionary<PlayerController, GameObject> uiInstancesDic;
    /// <summary>
    /// Local controllers currently inside; late UI callbacks check this to see whether the player
    /// is still there.
    /// </summary>
    private HashSet<PlayerController> enteredControllers;
    private FMOD.Studio.EventInstance instance;
    private FMOD.Studio.EventInstance testingInstance;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_SERVER_SET_SONG = networkObject.RegisterRPC(ServerSetSong);
        RPC_CLIENT_SET_SONG = networkObject.RegisterRPC(ClientSetSong);
    }

    protected override void OnValidate()
    {
        base.OnValidate();
        // Editor clamp with the default range 0 to 26: 30 becomes 26 and -2 becomes 0.
        if (songCurrentNumber < songRangeMin)
        {
            songCurrentNumber = songRangeMin;
        }
        else if (songCurrentNumber > songRangeMax)
        {
            songCurrentNumber = songRangeMax;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (instance.isValid())
        {
            instance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoomData, instance);
        }
        if (testingInstance.isValid())
        {
            testingInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoomData, testingInstance);
        }
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        ActionEnterExitInteract enterExitInteract = GetComponent<ActionEnterExitInteract>();
        enterExitInteract.onPlayerEntered += OnPlayerEntered;
        enterExitInteract.onPlayerExited += OnPlayerExited;

        // The playlist starts here for every peer, whether or not anyone is using the jukebox.
        Play();
    }

    private void Play()
    {
        // Prevents a second playlist instance; an empty event path disables playback.
        if (instance.isValid() || string.IsNullOrEmpty(playlistSound))
        {
            return;
        }
        instance = WobblySoundRoomManager.CreateInstance(soundRoomData, playlistSound);
        // Position is set once at start, so the sound stays where the jukebox was at that moment.
        instance.set3DAttributes(transform.position.To3DAttributes());
        instance.setParameterByName(MusicParamter, songCurrentNumber);
        instance.start();

        if (musicParticlesInstances != null)
        {
            for (int i = 0; i < musicParticlesInstances.Length; i++)
            {
                musicParticlesInstances[i].Play();
            }
        }
    }

    private void Stop()
    {
        if (!instance.isValid())
        {
            return;
        }
        instance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        WobblySoundRoomManager.ReleaseInstance(soundRoomData, instance);
        // Clearing the handle lets Play create a new instance later.
        instance.clearHandle();

        if (musicParticlesInstances != null)
        {
            for (int i = 0; i < musicParticlesInstances.Length; i++)
            {
                musicParticlesInstances[i].Stop();
            }
        }
    }

    public void Exit(PlayerController playerController)
    {
        if (playerController)
        {
            ActionEnterExitInteract enterExitInteract = GetComponent<ActionEnterExitInteract>();
            if (enterExitInteract)
            {
                enterExitInteract.RequestExit(playerController);
            }
        }
    }

    private void OnPlayerEntered(PlayerController controller)
    {
        if (controller.IsLocal())
        {
            // Nothing, not even the testing sound or entry tracking, happens for an invalid UI
            // reference.
            if (uiPrefab.RuntimeKeyIsValid())
            {
                if (uiInstancesDic == null)
                {
                    uiInstancesDic = new Dictionary<PlayerController, GameObject>();
                }
                if (enteredControllers == null)
                {
                    enteredControllers = new HashSet<PlayerController>();
                }
                enteredControllers.Add(controller);

                if (!testingInstance.isValid())
                {
                    if (!string.IsNullOrEmpty(testingSound))
                    {
                        testingInstance = WobblySoundRoomManager.CreateInstance(soundRoomData, testingSound);
                        testingInstance.set3DAttributes(transform.position.To3DAttributes());
                        testingInstance.start();
                    }
                }

                // The null placeholder added next reserves the slot, so entering again while the
                // UI loads does not start a second load.
                if (!uiInstancesDic.ContainsKey(controller))
                {
                    uiInstancesDic.Add(controller, null);
                    PlayerControllerUI playerUI = controller.GetPlayerControllerUI();

                    if (playerUI)
                    {
                        playerUI.CreateUIOnGameplayCanvas(uiPrefab, x =>
                        {
                            if (x)
                            {
                                // If the player left before the load finished, the new UI is
                                // released instead of shown.
                                if (enteredControllers.Contains(controller))
                                {
                                    if (uiInstancesDic.ContainsKey(controller))
                                    {
                                        // The placeholder is replaced with the loaded object only
                                        // if the entry is still present.
                                        uiInstancesDic[controller] = x.gameObject;
                                    }
                                    OnPlayerUICreated(x);
                                }
                                else
                                {
                                    uiInstancesDic.Remove(controller);
                                    Addressables.ReleaseInstance(x.gameObject);
                                }
                            }
                            else
                            {
                                // A failed load removes the placeholder so the next entry tries
                                // again.
                                uiInstancesDic.Remove(controller);
                            }
                        });
                    }
                }
            }
        }
    }

    private void OnPlayerExited(PlayerController controller)
    {
        if (controller.IsLocal())
        {
            if (uiInstancesDic != null)
            {
                if (enteredControllers != null)
                {
                    enteredControllers.Remove(controller);

                    // The testing sound fades out only when the last local player has left.
                    if (enteredControllers.Count == 0)
                    {
                        if (testingInstance.isValid())
                        {
                            testingInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                            WobblySoundRoomManager.ReleaseInstance(soundRoomData, testingInstance);
                            testingInstance.clearHandle();
                        }
                    }

                    if (uiInstancesDic.TryGetValue(controller, out GameObject instance))
                    {
                        // A null value means the UI is still loading; the entry is left for the
                        // load callback, which will see the player gone and release the object.
                        if (instance)
                        {
                            UIElement element = instance.GetComponent<UIElement>();
                            if (element)
                            {
                                element.Hide();
                            }

                            Addressables.ReleaseInstance(instance);
                            uiInstancesDic.Remove(controller);
                        }
                    }
                }
            }
        }
    }

    private void OnPlayerUICreated(UIElement element)
    {
        UIPlayerBasedJukeBoxCanvas jukeBoxCanvas = element.GetComponent<UIPlayerBasedJukeBoxCanvas>();
        if (jukeBoxCanvas)
        {
            // Passes the song range so the UI offers only values the clients accept.
            jukeBoxCanvas.ShowJukeBox(this, songRangeMin, songRangeMax);
        }
    }

    private void OnSongNumberChanged(int songNumber)
    {
        if (instance.isValid())
        {
            instance.setParameterByName(MusicParamter, songNumber);
        }
        if (!string.IsNullOrEmpty(changeMusicSoundOneshot))
        {
            // The change one-shot plays even when the playlist instance is not running.
            WobblySoundRoomManager.PlayOneShot(soundRoomData, changeMusicSoundOneshot, transform.position);
        }
    }

    public void ClientSetSong(int songNumber)
    {
        // Calls before the network object exists are dropped.
        if (networkObject == null)
        {
            return;
        }
        networkObject.SendRPC(RPC_SERVER_SET_SONG, RPCRecievers.Server, songNumber);
    }

    private void ServerSetSong(HawkNetReader reader, HawkRPCInfo info)
    {
        int number = reader.ReadInt32();
        // The server does not clamp or store the number; it only relays it to all peers.
        networkObject.SendRPC(RPC_CLIENT_SET_SONG, true, RPCRecievers.All, number);
    }

    private void ClientSetSong(HawkNetReader reader, HawkRPCInfo info)
    {
        int number = reader.ReadInt32();
        // Example with range 0 to 26: 40 becomes 26; if the track is already 26, nothing changes
        // and no one-shot plays.
        if (number < songRangeMin)
        {
            number = songRangeMin;
        }
        else if (number > songRangeMax)
        {
            number = songRangeMax;
        }

        if (songCurrentNumber != number)
        {
            songCurrentNumber = number;
            OnSongNumberChanged(number);
        }
    }
}
