/*
 * Drives the camera's rain and snow particles and the looping weather sound.
 * GameplayCameraRainData maps a weather intensity to one of two particle systems plus a sound
 * event, and forwards collision quality and water trigger colliders to both systems.
 * GameplayCameraFX repositions the particle origin every 0.1 s. Once a second, and on rain state,
 * indoor/outdoor and tunnel changes, it picks the raining type from the weather default or an
 * overlapped WeatherTrigger, then switches particle emission and the FMOD sound. It also raises
 * onWeatherTriggerChanged when the overlapped trigger changes.
 */
using FMOD.Studio;
using FMODUnity;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class GameplayCameraRainData
{
	// Properties
	[SerializeField]
	[EventRef]
	private string sound = "event:/Ambience/Amb_2D_Rain";

	[SerializeField]
	private ParticleSystem lightParticle;

	[SerializeField]
	private ParticleSystem heavyParticle;

	// Functions
	public void Get(WeatherIntensity rainState, out string sound, out ParticleSystem particleSystem)
	{
		// None and any unlisted intensity leave both outputs null. Light and Heavy share one sound
		// and differ only in particle system.
		sound = null;
		particleSystem = null;
		switch (rainState)
		{
			case WeatherIntensity.None:
				break;

			case WeatherIntensity.Light:
				{
					particleSystem = lightParticle;
					sound = this.sound;
				}
				break;

			case WeatherIntensity.Heavy:
				{
					particleSystem = heavyParticle;
					sound = this.sound;
				}
				break;
		}
	}

	public void SetCollisionQuality(ParticleSystemCollisionQuality collisionQuality)
	{
		if (lightParticle)
		{
			var collisionModule = lightParticle.collision;
			// Unity module structs act as handles, so setting quality on the local copy changes
			// the particle system itself.
			collisionModule.quality = collisionQuality;
		}

		if (heavyParticle)
		{
			var collisionModule = heavyParticle.collision;
			collisionModule.quality = collisionQuality;
		}
	}

	public void AddTriggerCollider(Collider collider)
	{
		if (lightParticle)
		{
			// Adds the collider to the trigger module's collider list, so the module tests
			// particles against that volume.
			lightParticle.trigger.AddCollider(collider);
		}

		if (heavyParticle)
		{
			heavyParticle.trigger.AddCollider(collider);
		}
	}

	public void RemoveTriggerCollider(Collider collider)
	{
		if (lightParticle)
		{
			lightParticle.trigger.RemoveCollider(collider);
		}

		if (heavyParticle)
		{
			heavyParticle.trigger.RemoveCollider(collider);
		}
	}
}

public class GameplayCameraFX : MonoBehaviour 
{
	private const float WeatherInterval = 1.0f;
	private const float WeatherCameraRadius = 0.5f;

	private const float DefaultFXHeight = 20.0f;
	/// <summary>
	/// The origin raycast starts 150 units above the camera and travels 150 down, so it ends at the
	/// camera's height.
	/// </summary>
	private const float FXHeightMaxDistanceOffset = 150.0f;
	private const float FXOriginUpdateInterval = 0.1f;

	public delegate void WeatherTriggerChanged(WeatherTrigger weatherTrigger);

	// Particles
	[Header("Particles")]
	[SerializeField]
	private Transform fxTransform;
	[SerializeField]
	private GameplayCameraRainData rainData;
	[SerializeField]
	private GameplayCameraRainData snowData;

	// Events
	public WeatherTriggerChanged onWeatherTriggerChanged;

	// Weather
	private WeatherSystem weatherSystem;
	private GameplayCamera gameplayCamera;
	private GameplayCameraIndoorOutdoor gameplayCameraIndoorOutdoor;
	private GameplayCameraTunnel gameplayCameraTunnel;

	// Weather Sound
	private Collider[] overlapping = new Collider[10];
	private EventInstance rainEventInstance;
	private WeatherIntensity rainState;
	/// <summary>
	/// Starting at None means the first sound plays with its intro fade.
	/// </summary>
	private WeatherRainingType currentRainingType = WeatherRainingType.None;
	private ParticleSystem currentFX;
	private float weatherTime;
	private LayerMask weatherLayer;
	private LayerMask fxLayer;
	private Vector3 fxOffset;
	private float fxTimeOrigin;
	/// <summary>
	/// Holds both rain and snow data, so water trigger events reach every particle system.
	/// </summary>
	private List<GameplayCameraRainData> supportTriggers = new List<GameplayCameraRainData>();
	private ParticleSystemCollisionQuality rainCollisionQuality;
	private WeatherTrigger weatherTrigger;

	// Monobehaviour
	private void Awake()
	{
		weatherSystem = UnitySingleton<WeatherSystem>.Instance;
		gameplayCameraIndoorOutdoor = GetComponent<GameplayCameraIndoorOutdoor>();
		weatherLayer = LayerMask.GetMask("Weather");
		fxLayer = LayerMask.GetMask("World", "WorldLarge", "Building");
		gameplayCamera = GetComponent<GameplayCamera>();
		gameplayCameraTunnel = GetComponent<GameplayCameraTunnel>();

		// The list must be filled before IterateAllWaterTriggers below replays the existing water
		// triggers through OnWaterTriggersAssigned.
		supportTriggers.Add(rainData);
		supportTriggers.Add(snowData);

		if (gameplayCameraTunnel)
		{
			gameplayCameraTunnel.onIsInTunnelChanged += OnIsInTunnelChanged;
		}

		if (fxTransform)
		{
			// This offset from the scene setup is used until the first origin update replaces it.
			fxOffset = fxTransform.position - transform.position;
		}

		// Subscribed in Awake and removed only in OnDestroy, so water colliders stay registered
		// while this component is disabled.
		UnitySingleton<WaterManager>.Instance.onWaterTriggersAssigned += OnWaterTriggersAssigned;
		UnitySingleton<WaterManager>.Instance.onWaterTriggersUnassigned += OnWaterTriggersUnassigned;
		UnitySingleton<WaterManager>.Instance.IterateAllWaterTriggers(OnWaterTriggersAssigned);
	}

	private void OnEnable()
	{
		weatherSystem = UnitySingleton<WeatherSystem>.Instance;
		if (weatherSystem)
		{
			// The current state is applied before subscribing, so the effects match the weather as
			// soon as the component is enabled.
			OnRainingStateChanged(weatherSystem.GetRainState());
			weatherSystem.onRainingStateChanged += OnRainingStateChanged;
			weatherSystem.onRainingValueChanged += OnRainingValueChanged;
		}

		if (gameplayCameraIndoorOutdoor)
		{
			gameplayCameraIndoorOutdoor.onIndoors += OnIndoors;
			gameplayCameraIndoorOutdoor.onOutdoors += OnOutdoors;
		}

		// Apply settings
		OnApplySettings();

		// Subscribe to settings change
		SaveGameManager.onApplySettings += OnApplySettings;
	}

	private void OnDisable()
	{
		if (weatherSystem)
		{
			weatherSystem.onRainingStateChanged -= OnRainingStateChanged;
			weatherSystem.onRainingValueChanged -= OnRainingValueChanged;
		}

		if (gameplayCameraIndoorOutdoor)
		{
			gameplayCameraIndoorOutdoor.onIndoors -= OnIndoors;
			gameplayCameraIndoorOutdoor.onOutdoors -= OnOutdoors;
		}

		// Remove subscription to settings change
		SaveGameManager.onApplySettings -= OnApplySettings;
	}

	private void OnWaterTriggersAssigned(Water water, List<Collider> triggers)
	{
		foreach (GameplayCameraRainData data in supportTriggers)
		{
			foreach (Collider trigger in triggers)
			{
				data.AddTriggerCollider(trigger);
			}
		}
	}

	private void OnWaterTriggersUnassigned(Water water, List<Collider> triggers)
	{
		foreach (GameplayCameraRainData data in supportTriggers)
		{
			foreach (Collider trigger in triggers)
			{
				data.RemoveTriggerCollider(trigger);
			}
		}
	}

	private void Update()
	{
		UpdateWeatherFXOrigin();

		if (Time.time - weatherTime >= WeatherInterval)
		{
			weatherTime = Time.time;

			UpdateWeatherFX();
		}
	}

	private void UpdateWeatherFXOrigin()
	{
		if (fxTransform)
		{
			if (Time.time - fxTimeOrigin >= FXOriginUpdateInterval)
			{
				fxTimeOrigin = Time.time;

				RaycastHit raycastHit;
				// The hit is the highest World, WorldLarge or Building surface above the camera
				// within 150 units. Example: camera at y=10 and roof at y=30 give an offset of
				// y=40, putting the effects at y=50. With no hit, they sit 20 above the camera.
				if (Physics.Raycast(transform.position + Vector3.up * FXHeightMaxDistanceOffset, Vector3.down, out raycastHit, FXHeightMaxDistanceOffset, fxLayer, QueryTriggerInteraction.Ignore))
				{
					fxOffset = raycastHit.point - transform.position + Vector3.up * DefaultFXHeight;
				}
				else
				{
					fxOffset = Vector3.up * DefaultFXHeight;
				}
			}

			// Rotation is reset every frame, so the emitter stays world-aligned while the camera
			// turns; position follows every frame using the cached offset.
			fxTransform.transform.rotation = Quaternion.identity;
			fxTransform.transform.position = transform.position + fxOffset;
		}
	}

	private void UpdateWeatherFX()
	{
		// All three are needed, because indoor state, tunnel state and the default raining type
		// come from them.
		if (!gameplayCameraIndoorOutdoor || !gameplayCameraTunnel || !weatherSystem)
		{
			return;
		}

		bool bIndoors = gameplayCameraIndoorOutdoor.IsIndoors();
		bool bInTunnel = gameplayCameraTunnel.IsInTunnel();
		WeatherRainingType rainingType = WeatherRainingType.None;

		// The previous trigger is kept so a change can be reported at the end.
		WeatherTrigger oldWeatherTrigger = weatherTrigger;
		weatherTrigger = null;

		// Determine the raining type
		if (rainState != WeatherIntensity.None)
		{
			rainingType = weatherSystem.GetDefaultRainingType();
			// Searched only while raining; with intensity None, rainingType and weatherTrigger
			// stay None and null.
			int results = Physics.OverlapSphereNonAlloc(transform.position, WeatherCameraRadius, overlapping, weatherLayer, QueryTriggerInteraction.Collide);
			// Later triggers override earlier ones, but a trigger returning None stops the scan.
			// weatherTrigger ends as the last collider's lookup, so [A(Snow), B(no trigger)] gives
			// Snow with a null trigger.
			for (int i = 0; i < results; ++i)
			{
				weatherTrigger = overlapping[i].GetComponentElseParent<WeatherTrigger>();
				if (weatherTrigger)
				{
					rainingType = weatherTrigger.GetWeatherRainingType();
					if (rainingType == WeatherRainingType.None)
					{
						break;
					}
				}
			}
		}

		// Stops the previous system before Get reassigns currentFX. For None, no case matches, so
		// currentFX keeps the old system and sound stays null.
		SetWeatherFX(currentFX, false);

		// Determine the particle FX
		string sound = null;
		switch (rainingType)
		{
			case WeatherRainingType.Rain:
				{
					rainData.Get(rainState, out sound, out currentFX);
				}
				break;

			case WeatherRainingType.Snow:
				{
					snowData.Get(rainState, out sound, out currentFX);
				}
				break;
		}

		// Play sound and FX
		if (!bInTunnel)
		{
			// Only play sound if different raining type and we already didn't play a sound
			if (rainingType != currentRainingType || !rainEventInstance.isValid())
			{
				// Always stop the current sound regardless if if not valid
				StopWeatherSound();

				if (!string.IsNullOrEmpty(sound))
				{
					// currentRainingType still holds the previous type here, so Rain to Snow skips
					// the intro fade while None to Rain plays it.
					PlayWeatherSound(sound, currentRainingType != WeatherRainingType.None);
				}
			}
		}
		else
		{
			// Inside a tunnel the sound is released; on leaving, the handle is invalid, so the
			// next pass creates a new instance.
			StopWeatherSound();
		}

		// Indoors, the effects stay on only when collision quality is High.
		if (bIndoors && rainCollisionQuality != ParticleSystemCollisionQuality.High)
		{
			SetWeatherFX(currentFX, false);
		}
		else
		{
			SetWeatherFX(currentFX, rainState != WeatherIntensity.None &&
				!bInTunnel && rainingType != WeatherRainingType.None);
		}

		currentRainingType = rainingType;

		// Raised only when the reference changes, including changes to or from null.
		if (oldWeatherTrigger != weatherTrigger)
		{
			if (onWeatherTriggerChanged != null)
			{
				onWeatherTriggerChanged(weatherTrigger);
			}
		}
	}

	private void OnIsInTunnelChanged(TunnelTrigger currentTunnel, bool bIsInTunnel)
	{
		UpdateWeatherFX();
	}

	private void OnApplySettings()
	{
		if (SaveGameManager.Instance)
		{
			SaveGraphicsData graphicsData = SaveGameManager.Instance.GetGraphicsData();
			if (graphicsData != null)
			{
				rainCollisionQuality = graphicsData.rainCollisionQuality;

				// Update particle system
				if (snowData != null)
				{
					snowData.SetCollisionQuality(rainCollisionQuality);
				}

				if (rainData != null)
				{
					rainData.SetCollisionQuality(rainCollisionQuality);
				}
			}
		}
	}

	private void OnRainingStateChanged(WeatherIntensity rainState)
	{
		this.rainState = rainState;

		UpdateWeatherFX();
	}

	private void OnRainingValueChanged(float rainValue)
	{
	}

	private void OnOutdoors()
	{
		UpdateWeatherFX();
	}

	private void OnIndoors()
	{
		UpdateWeatherFX();
	}

	/// <summary>
	/// Static and shared by all instances; it is cleared on each call and reused to avoid
	/// allocation.
	/// </summary>
	private static List<ParticleSystem> ParticleSystemCache = new List<ParticleSystem>();

	private void SetWeatherFX(ParticleSystem fxSystem, bool bPlaying)
	{
		if (!gameplayCameraIndoorOutdoor || !fxSystem || !gameplayCamera)
		{
			return;
		}

		// Set layer
		fxSystem.gameObject.layer = gameplayCamera.gameObject.layer;

		ParticleSystemCache.Clear();

		fxSystem.GetComponentsInChildren<ParticleSystem>(ParticleSystemCache);
		foreach (ParticleSystem particleSystem in ParticleSystemCache)
		{
			particleSystem.gameObject.layer = gameplayCamera.gameObject.layer;

			// A running system is never restarted or stopped; only emission is toggled, so
			// particles already emitted keep falling.
			if (bPlaying)
			{
				if (particleSystem.isPlaying)
				{
					var emissionModule = particleSystem.emission;
					emissionModule.enabled = true;
				}
				else
				{
					particleSystem.Play();
				}
			}
			else
			{
				if (particleSystem.isPlaying)
				{
					var emissionModule = particleSystem.emission;
					emissionModule.enabled = false;
				}
				else
				{
					particleSystem.Stop();
				}
			}
		}
	}

	private void PlayWeatherSound(string sound, bool bSkipIntroFade)
	{
		// Does nothing while an instance is alive, so calls never stack a second loop.
		if (!rainEventInstance.isValid())
		{
			rainEventInstance = FMODUnity.RuntimeManager.CreateInstance(sound);

			if (rainEventInstance.isValid())
			{
				// Convert.ToSingle of a bool gives 1 or 0 for the FMOD parameter.
				rainEventInstance.setParameterByName("SkipIntroFade", System.Convert.ToSingle(bSkipIntroFade));
				rainEventInstance.start();
			}
		}
	}

	private void StopWeatherSound()
	{
		if (rainEventInstance.isValid())
		{
			// ALLOWFADEOUT lets the event fade. release frees it once it ends, and clearHandle
			// makes isValid false, so the next PlayWeatherSound creates a new instance.
			rainEventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			rainEventInstance.release();
			rainEventInstance.clearHandle();
		}
	}

	private void OnDestroy()
	{
		if (rainEventInstance.isValid())
		{
			// On destroy the sound is cut at once instead of fading.
			rainEventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			rainEventInstance.release();
		}

		// Checked so that unsubscribing does not go through Instance when no manager exists.
		if (UnitySingleton<WaterManager>.InstanceExists)
		{
			UnitySingleton<WaterManager>.Instance.onWaterTriggersAssigned -= OnWaterTriggersAssigned;
			UnitySingleton<WaterManager>.Instance.onWaterTriggersUnassigned -= OnWaterTriggersUnassigned;
		}
	}

	// Functions
	public WeatherRainingType GetWeatherRainingType()
	{
		return currentRainingType;
	}

	public WeatherTrigger GetWeatherTrigger()
	{
		return weatherTrigger;
	}
}
