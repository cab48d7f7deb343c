/*
 * Weather-driven sword-in-stone platform whose event handling and animation run on the server.
 * When the weather is a storm, it raises the platform with "tUp" and starts a drone sound on other
 * peers. When the weather changes to anything else, it lowers with "tDown", allows a new spawn,
 * destroys an unclaimed sword and stops the drone. SpawnSword broadcasts a lightning strike and
 * spawns one networked sword, held kinematic at the spawn point. The first grab rewards the
 * grabber, frees the sword's physics and broadcasts a touch sound. The drone and moving sounds
 * live as FMOD instances on the receiving peers, created when the flag is true and faded out and
 * released when it is false.
 */
using HawkNetworking;
using UnityEngine;
using FMOD.Studio;
using FMODUnity;

[DisallowMultipleComponent]
public class SwordStonePlatform : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_PLAY_LIGHTING_STRIKE;
    private byte RPC_CLIENT_ON_PLAYER_TOUCH_SWORD;
    private byte RPC_CLIENT_EXISTS_SOUND_PLAYING;
    private byte RPC_CLIENT_SET_MOVING;

    [SerializeField] private GameObject swordPrefab;
    [SerializeField] private Transform swordSpawnPoint;
    [SerializeField] private BaseParticle lightingStrikeParticle;
    [SerializeField] private RewardData rewardData;
    [SerializeField] [EventRef] private string touchSwordSound = "event:/Objects/Objects_SwordTouch";
    [SerializeField] [EventRef] private string stoneExistsSound = "event:/Objects/Objects_SwordPlatformDrone";
    [SerializeField] [EventRef] private string stoneMovingSound = "event:/Objects/Objects_SwordPlatformMove";

    private Animator animator;
    /// <summary>
    /// Server-side raised state. It keeps "tUp" and "tDown" from firing twice in a row.
    /// </summary>
    private bool bIsUp;
    /// <summary>
    /// Set once a spawn completes, and cleared only when the platform lowers, so each storm yields
    /// at most one sword.
    /// </summary>
    private bool bSwordSpawned;
    /// <summary>
    /// True while a spawn callback is pending, which blocks overlapping spawns.
    /// </summary>
    private bool bSpawningSword;
    /// <summary>
    /// Holds the sword until its first grab and is nulled afterwards, so lowering or destruction
    /// removes only an unclaimed sword.
    /// </summary>
    private HawkNetworkBehaviour attachedSword;
    /// <summary>
    /// Both handles are valid only on peers that received a true flag, and are cleared after
    /// release.
    /// </summary>
    private EventInstance stoneExistsInstance;
    private EventInstance stoneMovingInstance;

    protected override void Awake()
    {
        base.Awake();
        animator = GetComponent<Animator>();
    }

    #region Network

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (animator)
        {
            // Only the server animates the platform.
            animator.enabled = networkObject.IsServer();
        }

        if (networkObject.IsServer() && UnitySingleton<WeatherSystem>.Instance)
        {
            // Applies the current weather at once, so a platform started mid-storm rises.
            OnMovedToWeather(UnitySingleton<WeatherSystem>.Instance);
            // Subscribed only on the server. The removal in OnDestroy runs on any peer, but
            // removing a handler that was never added is a no-op in C#.
            UnitySingleton<WeatherSystem>.Instance.onMovedToWeather += OnMovedToWeather;
            UnitySingleton<WeatherSystem>.Instance.onWeatherChanged += OnWeatherChanged;
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_LIGHTING_STRIKE = networkObject.RegisterRPC(ClientPlayLightingStrike);
        RPC_CLIENT_ON_PLAYER_TOUCH_SWORD = networkObject.RegisterRPC(ClientOnPlayerTouchSword);
        RPC_CLIENT_EXISTS_SOUND_PLAYING = networkObject.RegisterRPC(ClientExistsSoundPlaying);
        RPC_CLIENT_SET_MOVING = networkObject.RegisterRPC(ClientSetMoving);
    }

    protected override void OnDestroy()
    {
	    base.OnDestroy();
	    
	    if (UnitySingleton<WeatherSystem>.InstanceExists)
        {
            UnitySingleton<WeatherSystem>.Instance.onMovedToWeather -= OnMovedToWeather;
            UnitySingleton<WeatherSystem>.Instance.onWeatherChanged -= OnWeatherChanged;
        }
	    
	    // An unclaimed sword is destroyed together with the platform.
	    if (attachedSword)
	    {
		    attachedSword.networkObject.Destroy();
	    }

	    if (stoneExistsInstance.isValid())
	    {
		    // Destruction stops sounds immediately, while the RPC handlers allow a fade-out.
		    stoneExistsInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
		    stoneExistsInstance.release();
	    }

	    if (stoneMovingInstance.isValid())
	    {
		    stoneMovingInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
		    stoneMovingInstance.release();
	    }
    }

    #endregion
    
    #region Spawn Sword

    private void SpawnSword()
    {
	    if (bSpawningSword)
            return;
        
        if (networkObject != null && networkObject.IsServer())
        {
	        // The lightning strike is broadcast on every call that passes the pending check, even
	        // when a sword already exists and nothing new is spawned.
	        networkObject.SendRPC(RPC_CLIENT_PLAY_LIGHTING_STRIKE, RPCRecievers.All);

	        if (swordSpawnPoint && swordPrefab && !bSwordSpawned)
	        {
		        bSpawningSword = true;
		        // The callback runs when the spawn finishes and clears the pending flag first.
		        NetworkPrefab.SpawnNetworkPrefab(swordPrefab, x =>
		        {
			        bSpawningSword = false;
			        attachedSword = x;
			        if (attachedSword)
			        {
				        var networkRigidbody = attachedSword.GetComponent<Rigidbody>();
				        if (networkRigidbody)
				        {
					        // Kinematic so the sword stays fixed in the stone until someone grabs
					        // it.
					        networkRigidbody.isKinematic = true;

					        var grabStat = attachedSword.GetComponent<GrabStat>();
					        if(grabStat)
					        {
						        // The grab hook is added only when the sword has both a Rigidbody
						        // and a GrabStat.
						        grabStat.onFirstGrab += OnGrabbedSword;
					        }
				        }
			        }

			        // Set even if the spawn returned nothing, so no retry happens until the
			        // platform lowers.
			        bSwordSpawned = true;
		        }, swordSpawnPoint.position, swordSpawnPoint.rotation, null, true, true, false, true);
	        }
        }
    }

    #endregion

    #region Events

    private void OnGrabbedSword(PlayerCharacter character, RagdollHandJoint handJoint)
    {
	    var playerController = character.GetPlayerController();
	    if (playerController && rewardData)
	    {
		    // Only the grabbing player is rewarded.
		    rewardData.Reward(new[] { playerController });
	    }

	    var grabStat = attachedSword.GetComponent<GrabStat>();
	    if (grabStat)
	    {
		    // Unhooking keeps later grabs from rewarding again.
		    grabStat.onFirstGrab -= OnGrabbedSword;
	    }

	    var networkRigidbody = attachedSword.GetComponent<Rigidbody>();
	    if (networkRigidbody)
	    {
		    // The sword becomes a normal physics object once claimed.
		    networkRigidbody.isKinematic = false;
	    }
	    // After this, weather changes and OnDestroy no longer destroy this sword.
	    attachedSword = null;

	    if (networkObject != null && networkObject.IsServer())
	    {
		    networkObject.SendRPC(RPC_CLIENT_ON_PLAYER_TOUCH_SWORD, RPCRecievers.All);
	    }
    }

    private void OnMovedToWeather(WeatherSystem weatherSystem)
    {
        // This local animator shadows the field of the same name.
        var animator = GetComponent<Animator>();
        // Example: a storm with the platform down raises it once; further storm events do nothing
        // while bIsUp is true.
        if (animator && weatherSystem.IsStorm() && !bIsUp)
        {
	        animator.SetTrigger("tUp");
            bIsUp = true;
            SetExistSoundPlaying(true);
        }
	}

    private void OnWeatherChanged(WeatherSystem weatherSystem, WeatherData weatherData)
    {
        // Only the way down is handled here; rising comes from onMovedToWeather.
        if (!weatherSystem.IsStorm())
        {
	        var animator = GetComponent<Animator>();
	        if(bIsUp)
	        {
		        animator.SetTrigger("tDown");
                bIsUp = false;
                // Clearing this lets the next storm spawn a new sword.
                bSwordSpawned = false;
                
		        if (attachedSword)
		        {
			        attachedSword.networkObject.Destroy();
		        }
		        
		        SetExistSoundPlaying(false);
	        }
        }
    }

    private void SetExistSoundPlaying(bool bPlaying)
    {
	    if (networkObject != null && networkObject.IsServer())
	    {
		    // Sent to Others, so the drone instance is created on peers other than the server.
		    networkObject.SendRPC(RPC_CLIENT_EXISTS_SOUND_PLAYING, true, RPCRecievers.Others, bPlaying);
	    }
    }

    /// <summary>
    /// StartMoving and StopMoving are parameterless entry points into SetMovingSound.
    /// </summary>
    public void StartMoving()
    {
	    SetMovingSound(true);
    }
    
    public void StopMoving()
    {
	    SetMovingSound(false);
    }

    public void SetMovingSound(bool bPlaying)
    {
	    if (networkObject != null && networkObject.IsServer())
	    {
		    // As with the drone, the moving sound plays only on the receiving peers.
		    networkObject.SendRPC(RPC_CLIENT_SET_MOVING, true, RPCRecievers.Others, bPlaying);
	    }
    }

    #endregion

    #region RPCs

    private void ClientSetMoving(HawkNetReader reader, HawkRPCInfo info)
    {
	    if (reader.ReadBoolean())
	    {
		    // A repeated true is ignored while an instance exists. Without swordSpawnPoint, no
		    // sound is created.
		    if (!stoneMovingInstance.isValid() && swordSpawnPoint)
		    {
			    stoneMovingInstance = RuntimeManager.CreateInstance(stoneMovingSound);
			    RuntimeManager.AttachInstanceToGameObject(stoneMovingInstance, swordSpawnPoint);
			    stoneMovingInstance.start();
		    }
	    }
	    else
	    {
		    if (stoneMovingInstance.isValid())
		    {
			    // Fades out, releases, then clears the handle so a later true makes a fresh
			    // instance.
			    stoneMovingInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			    stoneMovingInstance.release();
			    stoneMovingInstance.clearHandle();
		    }
	    }
    }

    private void ClientPlayLightingStrike(HawkNetReader reader, HawkRPCInfo info)
    {
        if (lightingStrikeParticle)
        {
            lightingStrikeParticle.Play();
        } 
    }

    private void ClientOnPlayerTouchSword(HawkNetReader reader, HawkRPCInfo info)
    {
	    if (swordSpawnPoint)
	    {
		    // Sent to All, so every receiver plays the touch sound at the spawn point.
		    RuntimeManager.PlayOneShot(touchSwordSound, swordSpawnPoint.position);
	    }
    }

    private void ClientExistsSoundPlaying(HawkNetReader reader, HawkRPCInfo info)
    {
	    if (reader.ReadBoolean())
	    {
		    // Mirrors ClientSetMoving: a duplicate true is ignored, and a spawn point is required
		    // for attachment.
		    if (!stoneExistsInstance.isValid() && swordSpawnPoint)
		    {
			    stoneExistsInstance = FMODUnity.RuntimeManager.CreateInstance(stoneExistsSound);
			    RuntimeManager.AttachInstanceToGameObject(stoneExistsInstance, swordSpawnPoint);
			    stoneExistsInstance.start();
		    }
	    }
	    else
	    {
		    if (stoneExistsInstance.isValid())
		    {
			    // Fade out, release and clear, matching the moving-sound handler.
			    stoneExistsInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			    stoneExistsInstance.release();
			    stoneExistsInstance.clearHandle();
		    }
	    }
    }

    #endregion
}
