/*
 * Every half second, looks for an AmbientTrigger in a 1-unit sphere around the camera. It sends
 * that trigger's ambient color, day/night light, override light and fog settings to the player's
 * ambient manager, the day/night cycle and the weather system, or sends defaults when no trigger
 * is found. The shadow setting is read on enable and on each SaveGameManager.onApplySettings, and
 * it decides which trigger flags can force the day/night light on or off. The check is skipped
 * while the ambient manager, the camera or its player controller is missing.
 */
using UnityEngine;

public class GameplayCameraAmbient : MonoBehaviour 
{
	/// <summary>
	/// Time.time of the last ambient check; it starts at 0, so the first check runs once Time.time
	/// reaches 0.5 s.
	/// </summary>
	private float ambientTime;

	// Objects
	private PlayerAmbientManager ambientManager;
	private GameplayCamera gameplayCamera;
	private DayNightCycle dayNightCycle;
	private WeatherSystem weatherSystem;

	// Constants
	private const float AmbientCheckInterval = 0.5f;
	/// <summary>
	/// Overlap results beyond 30 colliders are not stored, so with a crowded area a trigger may not
	/// be seen.
	/// </summary>
	private Collider[] overlapColliderBuffer = new Collider[30];

	// States
	private bool bShadowsOn = true;

	// Monobehaviour
	private void Awake()
	{
		ambientManager = UnitySingleton<PlayerAmbientManager>.Instance;
		dayNightCycle = DayNightCycle.Instance;
		gameplayCamera = GetComponent<GameplayCamera>();
		weatherSystem = UnitySingleton<WeatherSystem>.Instance;
	}

	private void OnEnable()
	{
		// Subscribe delegates
		SaveGameManager.onApplySettings += OnApplySettings;

		// Applied right away so bShadowsOn matches the current settings without waiting for the
		// next onApplySettings event.
		OnApplySettings();
	}

	private void OnDisable()
	{
		// Undo delegates
		SaveGameManager.onApplySettings -= OnApplySettings;
	}

	private void OnApplySettings()
	{
		SaveGraphicsData graphicsData = SaveGameManager.Instance.GetGraphicsData();
		if (graphicsData != null)
		{
			// Every quality except Disable counts as shadows on; null graphics data keeps the
			// previous value, which starts as true.
			bShadowsOn = graphicsData.shadows != ShadowQuality.Disable;
		}
	}

	private void Update()
	{
		if (Time.time - ambientTime >= AmbientCheckInterval)
		{
			// The stamp is set before the early returns, so a missing manager or controller waits
			// a full interval before the next try.
			ambientTime = Time.time;

			if (!ambientManager || !gameplayCamera)
			{
				return;
			}

			PlayerController playerController = gameplayCamera.GetPlayerController();
			if (ReferenceEquals(playerController, null))
			{
				return;
			}

			// int.MaxValue sets the bits for layers 0 to 30, and Collide includes trigger
			// colliders, which is what AmbientTrigger volumes are found through.
			int results = Physics.OverlapSphereNonAlloc(transform.position, 1.0f, overlapColliderBuffer, int.MaxValue, QueryTriggerInteraction.Collide);

			AmbientTrigger currentTrigger = null;
			// The first collider, in overlap order, for which GetComponentElseParent returns an
			// AmbientTrigger wins; other overlapping triggers are ignored.
			for (int i = 0; i < results; ++i)
			{
				Collider collider = overlapColliderBuffer[i];
				if (collider)
				{
					currentTrigger = collider.GetComponentElseParent<AmbientTrigger>();
					if (currentTrigger)
					{
						break;
					}
				}
			}

			// These are the values used when no trigger is found: day/night light shown, no
			// override light, and no fog distance or fog color override.
			bool bUseDayNightCycleLight = true;
			bool bOverrideFogDistance = false;
			float fogDistance = 0.0f;
			float fogBlendScalar = 0.0f;
			Light directionalLight = null;
			bool bFogColor = false;
			Color fogColor = Color.white;

			// Set colors
			if (currentTrigger)
			{
				ambientManager.Show(gameplayCamera.GetPlayerController(), currentTrigger.GetAmbientColor());

				bUseDayNightCycleLight = currentTrigger.IsUseDayNightCycleLight();

				// With shadows off, a trigger can force the cycle light off; with shadows on,
				// another flag can force it on over IsUseDayNightCycleLight. Example: use flag
				// false, override flag set, shadows on gives true.
				if (!bShadowsOn &&
					currentTrigger.IsForceDayNightCycleLightOffForDisabledShadows())
				{
					bUseDayNightCycleLight = false;
				}
				else if (bShadowsOn &&
					currentTrigger.IsOverrideDisableDayNightCycleLightForDisabledShadows())
				{
					bUseDayNightCycleLight = true;
				}

				bOverrideFogDistance = currentTrigger.IsOverrideFogDistance();
				// Distance, blend and color are read even when their override flag is false; they
				// are only applied below when the flag is set.
				fogDistance = currentTrigger.GetOverrideFogDistance();
				fogBlendScalar = currentTrigger.GetOverrideFogBlend();

				directionalLight = currentTrigger.GetOverrideDirectionalLight();

				bFogColor = currentTrigger.IsOverrideFogColor();
				fogColor = currentTrigger.GetOverrideFogColor();
			}
			else
			{
				ambientManager.ShowDefault(gameplayCamera.GetPlayerController());
			}

			if (dayNightCycle && gameplayCamera.GetPlayerController())
			{
				if (bUseDayNightCycleLight)
				{
					dayNightCycle.Show(gameplayCamera.GetPlayerController());
				}
				else
				{
					dayNightCycle.Hide(gameplayCamera.GetPlayerController());
				}

				// Called on every check, with null when no trigger supplied a light.
				dayNightCycle.SetOverrideLight(gameplayCamera.GetPlayerController(), directionalLight);

				dayNightCycle.SetUseOverrideFogColor(gameplayCamera.GetPlayerController(), bFogColor);
				if (bFogColor)
				{
					dayNightCycle.SetOverrideFogColor(gameplayCamera.GetPlayerController(), fogColor);
				}
			}

			// Set Fog
			if (!ReferenceEquals(weatherSystem, null))
			{
				// The toggle is sent on every check, so leaving a trigger sends false; the
				// distance is sent only while the override is on.
				weatherSystem.SetUseOverrideFogDistance(gameplayCamera.GetPlayerController(), bOverrideFogDistance);
				if (bOverrideFogDistance)
				{
					weatherSystem.SetOverrideFogDistance(gameplayCamera.GetPlayerController(), fogDistance, fogBlendScalar);
				}
			}
		}
	}
}
