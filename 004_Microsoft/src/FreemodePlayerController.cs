/*
 * Freemode player controller: once its player-based UI is assigned, it caches the freemode canvas
 * from the gamemode canvas, turns the minimap on and shows that canvas. Its other overrides defer
 * to the base controller.
 */
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(MinimapIcon))]
public class FreemodePlayerController : PlayerController
{
	protected UIPlayerBasedFreemodeCanvas uIFreemode;

	protected override void Awake()
	{
		base.Awake();
	}

	protected override void OnOwnershipChanged(bool bIsOwner)
	{
		base.OnOwnershipChanged(bIsOwner);
	}

	protected override void OnMyPlayerCharacterSpawned(PlayerCharacter playerCharacter)
	{
		base.OnMyPlayerCharacterSpawned(playerCharacter);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
	}

	protected override void OnPlayerBasedUIAssigned(PlayerBasedUI playerBasedUI)
	{
		base.OnPlayerBasedUIAssigned(playerBasedUI);

		uIFreemode = playerBasedUI.GetUIGamemodeCanvas().GetUIFreemode();

		SetMinimapVisible(true);
		// The canvas lookup may yield nothing, so Show is guarded; the minimap is enabled either
		// way.
		if (uIFreemode)
		{
			uIFreemode.Show();
		}
	}

	public override void SetPlayerTransform(Transform playerTransform)
	{
		base.SetPlayerTransform(playerTransform);
	}
    
	protected override void OnClientFreeCamSpawned(FreeCamera freeCamera)
	{
		base.OnClientFreeCamSpawned(freeCamera);
	}

	protected override void OnClientFreeCamDestroyed()
	{
		base.OnClientFreeCamDestroyed();
	}

	public UIPlayerBasedFreemodeCanvas GetUIFreemode()
	{
		return uIFreemode;
	}

	/// <summary>
	/// Sleep is permitted unconditionally for this controller.
	/// </summary>
	public override bool IsAllowedToSleep()
	{
		return true;
	}
}
