/*
 * Networked free-camera body whose owner can take screenshots and whose hideOnOwner object is
 * shown only to other players. Settings are applied on network start and whenever SaveGameManager
 * raises onApplySettings. The PlayerController must be assigned for input and for the gameplay
 * camera that FreeCameraMovement follows.
 */
using Rewired;
using HawkNetworking;
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent( typeof( FreeCameraMovement ) )]
public class FreeCamera : HawkNetworkBehaviour
{
	[SerializeField] private GameObject hideOnOwner;
	[SerializeField] [EventRef] private string screenshotSound = "event:/UI/UI_ScreenshotCamera";	

	private FreeCameraMovement freeCameraMovement;
	private PlayerController playerController;
	private CameraFocusFree cameraFocusFree;

	protected override void Awake()
	{
		base.Awake();

		freeCameraMovement = GetComponent<FreeCameraMovement>();
		cameraFocusFree = GetComponent<CameraFocusFree>();
	}

	protected override void NetworkStart( HawkNetworkObject networkObject )
	{
		base.NetworkStart( networkObject );

		OnApplySettings();
	}

	private void OnEnable()
	{
		SaveGameManager.onApplySettings += OnApplySettings;
	}

	private void OnDisable()
	{
		OnApplySettings();
		SaveGameManager.onApplySettings -= OnApplySettings;
	}

	public void AssignPlayerController( PlayerController playerController )
	{
		this.playerController = playerController;
	}

	private void Update()
	{
		if( networkObject == null ) return;

		if( networkObject.IsOwner() )
		{
			if( playerController )
			{
				PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
				// Screenshots are taken only while the cursor is hidden, so the button does
				// nothing while a cursor is shown.
				if( inputManager && !inputManager.IsCursorShowEnabled() )
				{
					Player player = inputManager.GetRewiredPlayer();
					if( player != null )
					{
						if( player.GetButtonDown( "FreeCameraScreenshot" ) )
						{
							ToolScreenshot.Screenshot( 2 );
							RuntimeManager.PlayOneShot( screenshotSound );
						}
					}
				}
			}
		}
	}

	private void OnApplySettings()
	{
		SaveGameManager saveGameManager = SaveGameManager.Instance;
		if( saveGameManager )
		{
			SaveOptionsData options = saveGameManager.GetOptionsData();
			if( options != null )
			{
				if( hideOnOwner )
				{
					// With the drone-cam option on, the object shows only on peers that do not own
					// this camera; before NetworkStart networkObject is null and it stays hidden.
					if( options.bShowDroneCam )
					{
						hideOnOwner.SetActive( networkObject != null && !networkObject.IsOwner() );
					}
					else
					{
						hideOnOwner.SetActive( false );
					}
				}
			}
		}
	}

	public PlayerController GetPlayerController()
	{
		return playerController;
	}

	public GameplayCamera GetGameplayCamera()
	{
		// Without an assigned player controller there is no camera to follow, and
		// FreeCameraMovement skips moving the owner's copy.
		if( playerController == false )
		{
			return null;
		}

		return playerController.GetGameplayCamera();
	}
}
