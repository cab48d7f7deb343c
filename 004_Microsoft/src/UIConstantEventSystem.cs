/*
 * A singleton event system driven by Rewired that serves every Rewired player. Start turns off
 * built-in navigation events, touch input and the module's automatic player selection, then hands
 * it the full player list. Each LateUpdate, the base update runs only when no lock handles remain.
 * Mouse input is enabled only while some player last used a keyboard or mouse. Callers lock input
 * with any object as a handle and unlock it with the same object, and mice can be added or removed
 * as input sources.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class ConstantEventSystemInstance : UnitySingleton<ConstantEventSystem> { }

[RequireComponent(typeof(EventSystem))]
[RequireComponent(typeof(Rewired.Integration.UnityUI.RewiredStandaloneInputModule))]
[UnitySingleton(new UnitySingletonAttribute.Type[] { UnitySingletonAttribute.Type.ExistsInScene, UnitySingletonAttribute.Type.PrefabInstance }, false, "", false, true)]
public class ConstantEventSystem : PlayerEventSystem {
	private Rewired.Integration.UnityUI.RewiredStandaloneInputModule inputModule;

	// These are the handles blocking input. LockInput adds each handle at most once, so a single
	// UnlockInput call releases it.
	private List<object> lockInputHandles = new List<object>();

	protected override void Start() {
		base.Start();

		var eventSystem = GetComponent<EventSystem>();
		if (eventSystem) {
			eventSystem.sendNavigationEvents = false;
		}

		inputModule = GetComponent<Rewired.Integration.UnityUI.RewiredStandaloneInputModule>();
		if (inputModule) {
			inputModule.UseAllRewiredGamePlayers = false;
			inputModule.UseRewiredSystemPlayer = false;
			inputModule.UsePlayingPlayersOnly = false;

			// Touch support causes input to remain active even after the controller is disconnected
			inputModule.allowTouchInput = false;
		}

		SetPlayers(Rewired.ReInput.players.Players);
	}

	protected override void LateUpdate() {
		// Null handles are automatically unlocked
		lockInputHandles.RemoveAll(x => x == null);

		if (lockInputHandles.Count == 0) {
			base.LateUpdate();
		}

		HandleMouseHoveringBug();
	}

	private void HandleMouseHoveringBug() {
		// Block the mouse from allowing a button to be pressed in while showing gamepad

		if (!Rewired.ReInput.isReady)
			return;

		var kPlayers = Rewired.ReInput.players.Players;

		bool bAllowMouse = false;
		// One player whose last active controller is a keyboard or mouse is enough to enable the
		// mouse for all; with no such player it is turned off.
		for (int i = 0; i < kPlayers.Count; i++) {
			var controller = kPlayers[i].controllers.GetLastActiveController();
			if (controller != null) {
				switch (controller.type) {
					case Rewired.ControllerType.Keyboard:
					case Rewired.ControllerType.Mouse:
						bAllowMouse = true;
						break;
				}
			}
		}

		inputModule.allowMouseInput = bAllowMouse;
	}

	public void LockInput(object handle) {
		if (!lockInputHandles.Contains(handle)) {
			lockInputHandles.Add(handle);
		}
	}

	public void UnlockInput(object handle) {
		lockInputHandles.Remove(handle);
	}

	public void AddMouse(Rewired.PlayerMouse playerMouse) {
		if (inputModule) {
			inputModule.AddMouseInputSource(playerMouse);
		}
	}

	public void RemoveMouse(Rewired.PlayerMouse playerMouse) {
		if (inputModule) {
			inputModule.RemoveMouseInputSource(playerMouse);
		}
	}
}
