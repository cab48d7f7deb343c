/*
 * Singleton that picks, replicates and blends weather. The server, or a game with no network
 * object, chooses a weighted random WeatherData when the current one expires, stores its index in
 * the save, and sends the previous and current indices plus the change timestep to clients. Every
 * peer then computes progress from that shared timestep in Update, driving fog, rain, storm FMOD
 * parameters and events, while the server also schedules lightning strikes and broadcasts them.
 * Per-local-player fog overrides are blended just before each gameplay camera culls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;
using UnityEngine.Rendering;
using FMODUnity;
using Rewired;

[DisallowMultipleComponent]
[UnitySingleton( UnitySingletonAttribute.Type.GameInstance )]
public class WeatherSystem : UnitySingleton<WeatherSystem>, IHawkNetworkSubBehaviour, IProcessSceneChunkObjects
{
    private const float LightingDistance = 50f;
    /// <summary>
    /// Upper bound for any camera far clip plane set in OnCameraPreCull.
    /// </summary>
    public static float CameraMaxFarPlane = 10000.0f;
    /// <summary>
    /// Extra distance beyond the fog end so geometry fading into fog is still inside the clip
    /// range.
    /// </summary>
    private const float CameraFarPlaneFogOffset = 300.0f;
    /// <summary>
    /// Default blend rate for per-player fog; it multiplies deltaTime and is not a duration.
    /// </summary>
    private const float FogBlendDefaultValue = 2.0f;

    public delegate void MoveToWeather( WeatherSystem weatherSystem );
    public delegate void RainingStateChanged( WeatherIntensity rainState );
    public delegate void RainingStateValueChanged( float rainValue );
    public delegate void ThunderLighting( ThunderLightingType lightingType, Vector3 position );
    public delegate void WeatherChanged( WeatherSystem weatherSystem, WeatherData weatherData );

    public RainingStateChanged onRainingStateChanged;
    public RainingStateValueChanged onRainingValueChanged;
    public WeatherChanged onWeatherChanged;
    public ThunderLighting onLightingStrike;
    public MoveToWeather onMovedToWeather;

    private byte RPC_CLIENT_SET_WEATHER;
    private byte RPC_CLIENT_ON_LIGHTING;

    [SerializeField] private WeatherData[] weatherDatas;
    [Header( "Settings" )]
    [SerializeField] private WeatherRainingType defaultRainingType = WeatherRainingType.Rain;
    [SerializeField] private float minWeatherTime = 240.0f;
    [SerializeField] private float maxWeatherTime = 600.0f;
    [SerializeField] private bool bAuto = true;
    [Header( "FMOD" )]
    [SerializeField] [ParamRef] private string isRainingParameter = "IsRaining";
    [SerializeField] [ParamRef] private string isStormParameter = "IsStorm";
    [SerializeField] [ParamRef] private string weatherIntensityParameter = "WeatherIntensity";

    /* Weather */
    private WeatherData currentWeatherData;
    private WeatherData previousWeatherData;
    /// <summary>
    /// Network timestep when the current weather began, treated as milliseconds; progress in Update
    /// is (now minus changedTime) / 1000 seconds.
    /// </summary>
    private ulong changedTime;
    /// <summary>
    /// Seconds after changedTime before the server auto-picks new weather.
    /// </summary>
    private float weatherExpire;
    private HawkNetworkObject networkObject;
    /* Rain */
    private WeatherIntensity rainState;
    private float rainValue;
    /* Storm */
    private bool bIsStorm;
    /* Thunder */
    private float timeSinceSkyLighting;
    private float timeSinceStrikeLighting;
    private float timeTillNextSkyLighting;
    private float timeTillNextStrikeLighting;
    /* Moved to weather */
    private bool bHasMovedToWeather;
    /* Client fog blending */
    private bool[] bPlayerOverrideFogDistance;
    private float[] playerOverrideFogDistance;
    private float[] playerOverrideFogBlend;
    /// <summary>
    /// Fog distance each player currently sees, eased toward its target each frame.
    /// </summary>
    private float[] currentPlayerOverrideFogDistance;
    private float fogDistanceTarget;
    /* Save */
    private SaveWorldDataScene saveWorldScene;
    /// <summary>
    /// Sender timestep of the newest accepted ClientSetWeather, used to drop messages that arrive
    /// out of order.
    /// </summary>
    private ulong setWeatherTimestep;

    protected override void Awake()
    {
        base.Awake();

        // The arrays must exist before any camera culls, since OnCameraPreCull indexes them by
        // player id.
        bPlayerOverrideFogDistance = new bool[ReInput.players.playerCount];
        playerOverrideFogDistance = new float[ReInput.players.playerCount];
        playerOverrideFogBlend = new float[ReInput.players.playerCount];
        currentPlayerOverrideFogDistance = new float[ReInput.players.playerCount];
        for( int i = 0; i < playerOverrideFogBlend.Length; ++i )
        {
            playerOverrideFogBlend[i] = FogBlendDefaultValue;
        }

        // Pushes the initial storm flag (false) to FMOD so the parameter matches bIsStorm before
        // UpdateWeatherLerp compares them.
        RuntimeManager.StudioSystem.setParameterByName( isStormParameter, Convert.ToSingle( bIsStorm ) );
        // No network object exists yet, so this only sets the times and selects the first entry as
        // both previous and current weather.
        ResetWeather( false );
    }

    private void OnEnable()
    {
        if( GameplayCameraManager.Instance )
        {
            GameplayCameraManager.GetRawInstance().onCameraPreCull.AddCallback( OnCameraPreCull );
        }
    }

    private void OnDisable()
    {
        if( GameplayCameraManager.InstanceExists )
        {
            GameplayCameraManager.GetRawInstance().onCameraPreCull.RemoveCallback( OnCameraPreCull );
        }
    }

    void IHawkNetworkSubBehaviour.RegisterRPCs( HawkNetworkObject networkObject )
    {
        RPC_CLIENT_SET_WEATHER = networkObject.RegisterRPC( ClientSetWeather );
        RPC_CLIENT_ON_LIGHTING = networkObject.RegisterRPC( ClientOnLighting );
    }

    void IHawkNetworkSubBehaviour.NetworkStart( HawkNetworkObject networkObject )
    {
        this.networkObject = networkObject;

        // Only the server restores saved weather; clients receive it through ClientSetWeather.
        if( networkObject.IsServer() )
        {
            SaveSlotInfoData slotInfoData = SaveGameManager.Instance.GetActiveSlotData();
            if( slotInfoData != null )
            {
                if( slotInfoData.worldData != null )
                {
                    LoadScene activeLoadScene = GameInstance.Instance.GetActiveLoadScene();
                    if( activeLoadScene != LoadScene.Invaild )
                    {
                        if( slotInfoData.worldData.GetOrAddWorldData( activeLoadScene, out saveWorldScene ) )
                        {
                            // Applied fully transitioned so a loaded world starts in its saved
                            // weather instead of fading into it.
                            ServerSetWeatherByIndex( saveWorldScene.weatherIndex, true );
                        }
                        else
                        {
                            ResetWeather( false );
                        }
                    }
                }
            }
        }
    }

    void IHawkNetworkSubBehaviour.NetworkPost( HawkNetworkObject networkObject )
    {
    }

    public void ResetWeather( bool bReplicate = true )
    {
        changedTime = HawkNetworkManager.DefaultInstance.GetTimestep();
        // Expiry is a random duration between the configured minimum and maximum, 240 to 600
        // seconds by default.
        weatherExpire = UnityEngine.Random.Range( minWeatherTime, maxWeatherTime );

        if( weatherDatas.Length > 0 )
        {
            currentWeatherData = previousWeatherData = weatherDatas[0];
        }

        // Replication needs a server; calls from Awake pass false.
        if( networkObject != null && bReplicate && networkObject.IsServer() )
        {
            ServerSetWeatherByIndex( 0, false );
        }
    }

    private void OnCameraPreCull( GameplayCamera gameplayCamera )
    {
        // Cameras without a player controller use player 0's fog settings.
        int playerId = 0;
        if( gameplayCamera.GetPlayerController() != null )
        {
            playerId = gameplayCamera.GetPlayerController().GetLocalPlayerid();
        }

        float fogEndDistance = this.fogDistanceTarget;
        float playerFogBlend = playerOverrideFogBlend[playerId];

        if( bPlayerOverrideFogDistance[playerId] )
        {
            fogEndDistance = playerOverrideFogDistance[playerId];
        }

        float localFogDistance = currentPlayerOverrideFogDistance[playerId];
        // Eases the player's fog toward its target at playerFogBlend times deltaTime; with the
        // default blend of 2 at 60 fps, about 3% of the gap closes per frame.
        localFogDistance = Mathf.Lerp( localFogDistance, fogEndDistance, Time.deltaTime * playerFogBlend );
        // RenderSettings fog is global, so it is set again before each camera culls, letting each
        // split-screen camera render with its own player's value.
        RenderSettings.fogEndDistance = localFogDistance;
        currentPlayerOverrideFogDistance[playerId] = localFogDistance;

        var camera = gameplayCamera.GetCamera();
        // Raising the camera pushes the far plane out by ten units per unit of height; heights
        // below zero add nothing.
        float cameraHeightOffset = camera.transform.position.y * 10.0f;
        if( cameraHeightOffset < 0.0f )
        {
            cameraHeightOffset = 0.0f;
        }
        // Example: fog end 200 and camera height 15 give 200 + 300 + 150 = 650, capped at
        // CameraMaxFarPlane.
        float farPlane = localFogDistance + CameraFarPlaneFogOffset + cameraHeightOffset;
        farPlane = Mathf.Min( farPlane, CameraMaxFarPlane );
        camera.farClipPlane = farPlane;
    }

    private void Update()
    {
        // Runs on every peer as elapsed seconds since the shared change timestep, so clients stay
        // in step with the server without progress being sent each frame.
        float deltaTime = ((float)(HawkNetworkManager.DefaultInstance.GetTimestep() - changedTime) / 1000.0f);
        UpdateWeatherLerp( previousWeatherData, currentWeatherData, deltaTime );

        if( networkObject == null || networkObject.IsServer() )
        {
            if( bAuto )
            {
                // A null current weather also triggers a pick, so the server ends up with weather
                // once data exists.
                if( deltaTime >= weatherExpire || currentWeatherData == null )
                {
                    NextRndWeatherType();
                }
            }
        }
    }

    private void UpdateWeatherLerp( WeatherData previous, WeatherData current, float timeInSeconds )
    {
        if( previous == null || current == null ) return;

        var currentVoWeather = current.data;
        var previousVoWeather = previous.data;

        // Progress toward the current weather: 5 seconds into a 20-second transition gives 0.25,
        // and values above 1 mean fully arrived.
        float lerpValue = (timeInSeconds / currentVoWeather.transitionTime);

        bool bMoveToWeatherChanged = bHasMovedToWeather;
        // onMovedToWeather fires once, on the frame progress first reaches 1, not on every frame
        // after.
        bHasMovedToWeather = lerpValue >= 1.0f;
        if( bMoveToWeatherChanged != bHasMovedToWeather && bHasMovedToWeather )
        {
            onMovedToWeather?.Invoke( this );
        }

        if( bIsStorm != currentVoWeather.bIsStorm )
        {
            bIsStorm = currentVoWeather.bIsStorm;
            RuntimeManager.StudioSystem.setParameterByName( isStormParameter, Convert.ToSingle( currentVoWeather.bIsStorm ) );
        }

        // SmoothStep clamps progress, so the fog target eases from the previous weather's fog end
        // to the current one and then holds.
        fogDistanceTarget = Mathf.SmoothStep( previousVoWeather.fogEndDistance, currentVoWeather.fogEndDistance, lerpValue );

        bool bDifferentRainState = currentVoWeather.rainState != rainState;
        if( DayNightCycle.Instance )
        {
            DayNightCycle.Instance.SetUseFogBlendColor( currentVoWeather.bUseBlendFogColor );
            DayNightCycle.Instance.SetFogBlendColor( currentVoWeather.blendFogColor );
        }
        if( bDifferentRainState )
        {
            // Rain starts only after the transition completes, but a change to no rain takes
            // effect at once.
            if( lerpValue >= 1.0f || currentVoWeather.rainState == WeatherIntensity.None )
            {
                rainState = currentVoWeather.rainState;
                OnRainingStateChanged( this.rainState );
            }
        }

        // Lightning is scheduled only on the server once a storm has fully arrived; clients get
        // strikes through ClientOnLighting.
        if( networkObject != null && networkObject.IsServer() && currentVoWeather.bIsStorm && lerpValue >= 1.0f )
        {
            UpdateThunderAndLighting();
        }

        if( rainState != WeatherIntensity.None )
        {
            // Lerp clamps its factor, so at 0.25 progress rainValue is 0.25 while raining or 0.75
            // while fading out.
            rainValue = Mathf.Lerp( 0.0f, 1.0f, lerpValue );
        }
        else
        {
            rainValue = Mathf.Lerp( 1.0f, 0.0f, lerpValue );
        }
        OnRainingValueChanged( rainValue );
    }

    private void UpdateThunderAndLighting()
    {
        float time = Time.time;
        ThunderData thunderData = currentWeatherData.data.thunderData;

        // Strike times are compared against Time.time, and each strike rolls the next interval
        // from the current thunder data's frequency range.
        if( (time - timeSinceStrikeLighting) >= timeTillNextStrikeLighting )
        {
            timeSinceStrikeLighting = time;
            timeTillNextStrikeLighting = UnityEngine.Random.Range( thunderData.minLightingStrikeFrequency, thunderData.maxLightingStrikeFrequency );

            if( GetRandomPositionAroundPlayers( out Vector3 position, ThunderLightingType.Strike ) )
            {
                if( networkObject != null )
                {
                    // The server sends to all peers and then plays the strike itself;
                    // ClientOnLighting ignores the message on the server so it is not played
                    // twice.
                    networkObject.SendRPC( RPC_CLIENT_ON_LIGHTING, RPCRecievers.All, (byte)ThunderLightingType.Strike, position );
                }

                OnLighting( ThunderLightingType.Strike, position );
            }
        }
    }

    /// <summary>
    /// Public entry for a strike at a given position; does nothing off the server or before network
    /// start.
    /// </summary>
    public void ServerLightingStrike( Vector3 position )
    {
        if( networkObject == null || networkObject.IsServer() == false ) return;

        networkObject.SendRPC( RPC_CLIENT_ON_LIGHTING, RPCRecievers.All, (byte)ThunderLightingType.Strike, position );

        OnLighting( ThunderLightingType.Strike, position );
    }

    private bool GetRandomPositionAroundPlayers( out Vector3 position, ThunderLightingType lightingType )
    {
        List<PlayerCharacter> playerCharacters = GameInstance.Instance.GetPlayerCharacters();
        position = Vector3.zero;
        if( playerCharacters.Count > 0 )
        {
            // A random player's feet are the base point; with no player characters no strike
            // happens.
            int index = UnityEngine.Random.Range( 0, playerCharacters.Count );
            position = playerCharacters[index].GetCenterFeetPosition();
        }
        else
        {
            return false;
        }

        ThunderData thunderData = currentWeatherData.data.thunderData;
        // With probability chanceToGetHit the strike keeps the player's exact horizontal position;
        // otherwise it is moved up to LightingDistance (50) units within a circle.
        if( !(lightingType == ThunderLightingType.Strike && UnityEngine.Random.value > 1.0f - thunderData.chanceToGetHit) )
        {
            Vector2 point = UnityEngine.Random.insideUnitCircle * LightingDistance;
            position += new Vector3( point.x, 0.0f, point.y );
        }
        // Both rays start from height 450 and cast straight down.
        position.y = 450.0f;

        WeatherRainingType rainingType = GetDefaultRainingType();
        // The first ray hits trigger colliders on the Weather layer to read the region's raining
        // type, falling back to the default when none is hit.
        if( Physics.Raycast( position, Vector3.down, out RaycastHit hit, float.PositiveInfinity, LayerMask.GetMask( "Weather" ), QueryTriggerInteraction.Collide ) )
        {
            WeatherTrigger weatherTrigger = hit.collider.GetComponentElseParent<WeatherTrigger>();
            if( weatherTrigger )
            {
                rainingType = weatherTrigger.GetWeatherRainingType();
            }
        }

        // Strikes land only in regions that rain; the second ray ignores triggers and finds the
        // ground point on any layer.
        if( rainingType == WeatherRainingType.Rain )
        {
            if( Physics.Raycast( position, Vector3.down, out hit, float.PositiveInfinity, int.MaxValue, QueryTriggerInteraction.Ignore ) )
            {
                position = hit.point;

                return true;
            }
        }

        return false;
    }

    private void OnRainingStateChanged( WeatherIntensity rainState )
    {
        // The intensity parameter comes from the current weather data, while the raining flag
        // comes from the state passed in.
        RuntimeManager.StudioSystem.setParameterByName( weatherIntensityParameter, Convert.ToSingle( currentWeatherData.data.rainState ) );
        RuntimeManager.StudioSystem.setParameterByName( isRainingParameter, Convert.ToInt32( rainState != WeatherIntensity.None ) );

        onRainingStateChanged?.Invoke( rainState );
    }

    private void OnRainingValueChanged( float rainValue )
    {
        onRainingValueChanged?.Invoke( rainValue );
    }

    public void NextRndWeatherType()
    {
        previousWeatherData = currentWeatherData;
        // Weighted random pick: weights 1 and 3 give a total of 4 and cumulative steps of 0.25 and
        // 1.0, so a random value of 0.6 chooses the second entry.
        float totalWeights = 0.0f;
        // Like the second loop, this loop skips null entries.
        for( int i = 0; i < weatherDatas.Length; ++i )
        {
            var current = weatherDatas[i];
            if( current == null )
            {
                continue;
            }
            totalWeights += current.pickWeight;
        }
        float cummulativeWeight = 0.0f;
        float rndDecimal = UnityEngine.Random.value;
        // Stays 0 if no cumulative value reaches the random number, such as when all weights are
        // zero.
        int weatherIndex = 0;
        for( int i = 0; i < weatherDatas.Length; ++i )
        {
            var current = weatherDatas[i];
            if( current == null )
            {
                continue;
            }
            float curWeight = current.pickWeight;
            cummulativeWeight += (curWeight / totalWeights);
            if( cummulativeWeight >= rndDecimal )
            {
                weatherIndex = i;
                break;
            }
        }

        ServerSetWeatherByIndex( weatherIndex );
    }

    private void OnLighting(ThunderLightingType lightingType, Vector3 position )
    {
        if( currentWeatherData == null ) return;

        //Hit ground
        if( lightingType == ThunderLightingType.Strike )
        {
            ThunderData thunderdata = currentWeatherData.data.thunderData;

            if( thunderdata.groundLightingParticles != null && thunderdata.groundLightingParticles.Length > 0 )
            {
                int index = UnityEngine.Random.Range( 0, thunderdata.groundLightingParticles.Length );
                // Plays one randomly chosen ground particle effect at the strike position.
                UnitySingleton<ParticleManager>.Instance.PopPlayPush( thunderdata.groundLightingParticles[index], position, Quaternion.identity, 1.0f, SoundRoom.None );
            }
        }

        // Listeners are called for every lighting type, including those without ground particles.
        onLightingStrike?.Invoke( lightingType, position );
    }

    private void ClientOnLighting( HawkNetReader reader, HawkRPCInfo info )
    {
        if( networkObject.IsServer() ) //Only clients
        {
            return;
        }

        ThunderLightingType lightingType = (ThunderLightingType)reader.ReadByte();
        Vector3 position = reader.ReadVector3();
        OnLighting( lightingType, position );
    }

    private void ClientSetWeather( HawkNetReader reader, HawkRPCInfo info )
    {
        // Message layout is sender timestep, change timestep, previous index, current index; the
        // read order must match the send in ServerSetWeatherByIndex.
        ulong timestep = reader.ReadUInt64();
        if( setWeatherTimestep >= timestep )
        {
            //Ignore this request as an older request came in after
            return;
        }
        setWeatherTimestep = timestep;

        // Using the server's changedTime keeps client transition progress aligned with the
        // server's.
        changedTime = reader.ReadUInt64();
        int prevIndex = reader.ReadInt32();
        int currIndex = reader.ReadInt32();

        // Indices outside the array, such as -1 from IndexOf on an unknown entry, leave that slot
        // unchanged.
        if( prevIndex >= 0 && prevIndex < weatherDatas.Length )
        {
            previousWeatherData = weatherDatas[prevIndex];
        }
        if( currIndex >= 0 && currIndex < weatherDatas.Length )
        {
            currentWeatherData = weatherDatas[currIndex];
        }

        if( currentWeatherData != null )
        {
            onWeatherChanged?.Invoke( this, currentWeatherData );
        }
    }

    public void ServerSetWeatherByIndex( int weatherIndex, bool bFullyTransistioned = false, float? weatherExpireOverride = null )
    {
        // Calls with no network object proceed; on a network only the server may change weather.
        if( networkObject != null )
        {
            if( networkObject.IsServer() == false )
            {
                return;
            }
        }

        if ( weatherIndex < 0 )
        {
            return;
        }

        // An index past the end is ignored unless the array is empty, which throws.
        if( weatherIndex >= weatherDatas.Length )
        {
            if( weatherDatas.Length == 0 )
            {
                throw new Exception( "There is no weather data" );
            }
            return;
        }

        // Writes the chosen index into the scene save so NetworkStart can restore it.
        if( saveWorldScene != null )
        {
            saveWorldScene.weatherIndex = weatherIndex;
        }

        previousWeatherData = currentWeatherData;
        WeatherData weatherData = weatherDatas[weatherIndex];
        if( weatherData.data == null )
        {
            Debug.LogError( "There is no weather data assigned to this weather index: " + weatherIndex );
            return;
        }
        this.currentWeatherData = weatherData;

        if( weatherExpireOverride != null )
        {
            weatherExpire = weatherExpireOverride.Value;
        }
        else
        {
            weatherExpire = UnityEngine.Random.Range( minWeatherTime, maxWeatherTime );
        }

        changedTime = HawkNetworkManager.DefaultInstance.GetTimestep();
        if( bFullyTransistioned )
        {
            // Backdates the start by the full transition time in milliseconds; a 30-second
            // transition subtracts 30000, so progress reads 1 at once.
            changedTime -= (ulong)(this.currentWeatherData.data.transitionTime * 1000.0f);
        }

        // Resets both lighting timers and draws new intervals from the new weather's thunder
        // ranges.
        timeSinceSkyLighting = Time.time;
        timeSinceStrikeLighting = Time.time;
        timeTillNextSkyLighting = UnityEngine.Random.Range( currentWeatherData.data.thunderData.minLightingSkyFrequency, currentWeatherData.data.thunderData.maxLightingSkyFrequency );
        timeTillNextStrikeLighting = UnityEngine.Random.Range( currentWeatherData.data.thunderData.minLightingStrikeFrequency, currentWeatherData.data.thunderData.maxLightingStrikeFrequency );

        if( networkObject != null && networkObject.IsServer() )
        {
            int prevIndex = Array.IndexOf( weatherDatas, previousWeatherData );
            int currIndex = Array.IndexOf( weatherDatas, currentWeatherData );
            // Sends to other peers only, since the server has already applied the change locally.
            networkObject.SendRPC( RPC_CLIENT_SET_WEATHER, true, RPCRecievers.Others, HawkNetworkManager.DefaultInstance.GetTimestep(), changedTime, prevIndex, currIndex );
        }
    }

    public void SetWeather( WeatherData weather )
    {
        // Looks the entry up by reference; data not in weatherDatas is ignored.
        int index = Array.IndexOf( weatherDatas, weather );
        if( index == -1 )
        {
            return;
        }

        ServerSetWeatherByIndex( index );
    }

    public void SetUseOverrideFogDistance( PlayerController playerController, bool bUseOverrideFog )
    {
        // Turns a player's fog override on or off and resets its blend rate to the default.
        bPlayerOverrideFogDistance[playerController.GetLocalPlayerid()] = bUseOverrideFog;
        playerOverrideFogBlend[playerController.GetLocalPlayerid()] = FogBlendDefaultValue;
    }

    public void SetOverrideFogDistance( PlayerController playerController, float overrideFogDistance, float overrideFogBlend = FogBlendDefaultValue )
    {
        // Sets the override distance and how fast that player's fog eases to it; it takes effect
        // only while the override flag is on.
        playerOverrideFogDistance[playerController.GetLocalPlayerid()] = overrideFogDistance;
        playerOverrideFogBlend[playerController.GetLocalPlayerid()] = overrideFogBlend;
    }

    public WeatherData GetWeatherDataByIndex( int weatherIndex )
    {
        if( weatherIndex < 0 || weatherIndex >= weatherDatas.Length )
        {
            return null;
        }

        return weatherDatas[weatherIndex];
    }

    public WeatherData[] GetAllWeatherData()
    {
        return weatherDatas;
    }

    public WeatherData GetCurrentWeatherData()
    {
        return currentWeatherData;
    }

    public Sprite GetCurrentWeatherIcon()
    {
        return GetCurrentWeatherIcon( null );
    }

    public Sprite GetCurrentWeatherIcon( WeatherRainingType? rainingType )
    {
        Sprite sprite = null;

        if( currentWeatherData != null )
        {
            if( currentWeatherData.data.weatherIcons != null )
            {
                // Without an explicit type, the no-rain icon is chosen for dry weather and the
                // default raining type otherwise; null is returned if no icon matches.
                if( rainingType == null )
                {
                    rainingType = WeatherRainingType.None;
                    if( currentWeatherData.data.rainState != WeatherIntensity.None )
                    {
                        rainingType = GetDefaultRainingType();
                    }
                }
                for( int i = 0; i < currentWeatherData.data.weatherIcons.Length; ++i )
                {
                    WeatherDataIcon weatherIconData = currentWeatherData.data.weatherIcons[i];
                    if( weatherIconData.rainType == rainingType )
                    {
                        return weatherIconData.weatherIcon;
                    }
                }
            }
        }
        return sprite;
    }

    public WeatherRainingType GetDefaultRainingType()
    {
        return defaultRainingType;
    }

    public bool IsRaining()
    {
        if ( currentWeatherData == null )
        {
            return false;
        }
        return currentWeatherData.data.rainState != WeatherIntensity.None;
    }

    public WeatherIntensity GetRainState()
    {
        if( currentWeatherData == null )
        {
            return WeatherIntensity.None;
        }
        return currentWeatherData.data.rainState;
    }

    public bool IsFoggy()
    {
        if( currentWeatherData == null )
        {
            return false;
        }
        // Weather counts as foggy when its fog ends within 500 units.
        return currentWeatherData.data.fogEndDistance <= 500.0f;
    }

    public bool IsStorm()
    {
        if( currentWeatherData == null )
        {
            return false;
        }
        return currentWeatherData.data.bIsStorm;
    }

    public bool HasMovedToWeather()
    {
        return bHasMovedToWeather;
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }

    /// <summary>
    /// Returns false for every call.
    /// </summary>
    public bool IsProcessSceneChunkObjectAllowed()
    {
        return false;
    }
}
