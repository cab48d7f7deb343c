/*
 * Keeps one platform component alive across scene loads and maps Rewired players to local ID
 * slots. Instance lazily builds a GameObject carrying a component of platformType, Awake registers
 * it and destroys any duplicate, and Initialize fills one slot per Rewired player. The Steam
 * subclass then starts the Steam client, handles a lobby join passed on the command line, and
 * shuts the client down when the registered instance is destroyed. Once quitting starts no new
 * object is created, so late Instance calls get no live instance.
 */
using UnityEngine;
using Rewired;
using System;
using Steamworks;
using Steamworks.Data;

public class PlatformInstance : MonoBehaviour
{
    /// <summary>
    /// Component type that TouchInstance adds; because it is the Steam subclass, the lazily built
    /// object runs the Steam Initialize override.
    /// </summary>
    private static Type platformType = typeof(SteamPlatformInstance);
    private static PlatformInstance _instance;
    public static PlatformInstance Instance
    {
        get
        {
            TouchInstance(); //Automatically creates an instance if it doesn't already exist.
            return _instance;
        }
    }

    public static void TouchInstance()
    {
        // Unity's bool check is also false for destroyed objects, so a destroyed instance is
        // replaced unless quitting; AddComponent runs Awake at once, which sets _instance before
        // the assignment below.
        if (!_instance && !bApplicationQuitting)
        {
            GameObject go = new GameObject(platformType.Name);
            DontDestroyOnLoad(go);
            _instance = go.AddComponent(platformType) as PlatformInstance;
        }
    }

    public static bool InstanceExists
    {
        get
        {
            return _instance;
        }
    }

    /// <summary>
    /// Set on quit or when the registered instance is destroyed, so TouchInstance cannot recreate
    /// the object during teardown.
    /// </summary>
    private static bool bApplicationQuitting = false;

    /// <summary>
    /// Index is the local ID; sized to Rewired's player count in Initialize, so every accessor
    /// below assumes Initialize has run.
    /// </summary>
    private Player[] localidPlayers;

    //
    // Unity Methods
    //
    protected virtual void Awake()
    {
        // A duplicate removes itself before Initialize, so it never maps players or starts the
        // Steam client.
        if (_instance && _instance != this)
        {
            Debug.LogWarning("Destroying duplicate PlatformInstance");
            Destroy(gameObject);
            return;
        }

        _instance = this;

        Initialize();

        DontDestroyOnLoad(gameObject);
    }

    protected virtual void Initialize()
    {
        // Identity mapping: local ID i holds Rewired player i, e.g. 4 Rewired players give slots 0
        // to 3.
        localidPlayers = new Player[ReInput.players.playerCount];

        for (int i = 0; i < localidPlayers.Length; ++i)
        {
            SetRewiredPlayerByLocalID(i, ReInput.players.GetPlayer(i));
        }
    }

    protected virtual void OnEnable()
    {
    }

    protected virtual void OnDisable()
    {
    }

    protected virtual void Update()
    {
    }

    protected virtual void OnDestroy()
    {
        // Only the registered instance marks quitting and runs Cleanup; a destroyed duplicate
        // passes through here without shutting anything down.
        if (_instance == this)
        {
            bApplicationQuitting = true;
            Cleanup();
        }
    }

    protected virtual void Cleanup()
    {

    }

    protected virtual void OnApplicationQuit()
    {
        bApplicationQuitting = true;
    }

    public void SetRewiredPlayerByLocalID(int localid, Player player)
    {
        // Out-of-range IDs are ignored rather than thrown.
        if (localid < 0 || localid >= localidPlayers.Length)
        {
            return;
        }

        localidPlayers[localid] = player;
    }

    public Player GetRewiredPlayerByLocalID(int localid)
    {
        if (localid < 0 || localid >= localidPlayers.Length)
        {
            return null;
        }

        return localidPlayers[localid];
    }

    public int GetLocalIDFromRewiredPlayer(Player player)
    {
        // Linear search by reference; -1 means a null player or one not mapped to any slot.
        if (player == null)
        {
            return -1;
        }

        for (int i = 0; i < localidPlayers.Length; ++i)
        {
            if (localidPlayers[i] == player)
            {
                return i;
            }
        }

        return -1;
    }
}

public class SteamPlatformInstance : PlatformInstance
{
    #region Variables
    #region Static Variables
    #region Constant Static Variables
    const int AppID = 0;
    #endregion
    #endregion
    #endregion



    #region Unity Methods
    protected override void Initialize()
    {
        base.Initialize();

        // Setup is skipped when the Steam client is already valid in this process.
        if (!SteamClient.IsValid)
        {
            try
            {
                // A true result means Steam will relaunch the game through the client, so this
                // process quits instead of initialising.
                if (SteamClient.RestartAppIfNecessary(AppID))
                {
                    // Restart Steam
                    // Quit Application
                    Application.Quit();
                    return;
                }
                else
                {
                    SteamClient.Init(AppID);
                    Debug.Log("SteamClient Initalized");
                }

                // Reached only after Init returns; an exception from Init skips argument handling
                // and is logged below.
                InitializeArgs();
            }
            catch (Exception e)
            {
                Debug.LogError("SteamManager failed " + e.ToString());
            }
        }
    }

    private void InitializeArgs()
    {
        var args = Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length; ++i)
        {
            // The argument after +connect_lobby is parsed as the lobby's 64-bit id and passed as a
            // join request; nothing happens if the network manager is not the Steam kind.
            if (args[i] == "+connect_lobby")
            {
                ulong steamid = Convert.ToUInt64(args[i + 1]);
                SteamId lobbyid = new SteamId { Value = steamid };
                WobblyNetworkManagerSteam m = WobblyNetworkManager.Instance as WobblyNetworkManagerSteam;
                if(m)
                {
                    m.OnSteamJoinRequested(new Lobby(lobbyid), lobbyid);
                }
            }
        }
    }

    protected override void Cleanup()
    {
        base.Cleanup();
        // Runs only for the registered instance, through OnDestroy, after the base cleanup.
        SteamClient.Shutdown();
    }

    #endregion
}
