/*
 * A singleton canvas that owns per-player join prompts and a saving icon. Awake hides every join
 * prompt and the icon. Each pre-save event then shows the icon for three seconds, restarting the
 * timer if another save comes while it is showing. Join prompts are picked by using the Rewired
 * player id as an array index, and the canvas itself shows and hides by switching its GameObject
 * on and off.
 */
using System.Collections;
using UnityEngine;

[DisallowMultipleComponent]
[UnitySingleton(new UnitySingletonAttribute.Type[] { UnitySingletonAttribute.Type.ExistsInScene, UnitySingletonAttribute.Type.Prefab }, false, "Prefabs/UI/Constant-Canvas", false, true)]
public class UIConstantCanvas : UnitySingleton<UIConstantCanvas>, IUIElement {
	[SerializeField]
	private UIConstantLocalPlayerJoin[] localPlayerJoins;

	[SerializeField]
	private RectTransform savingTransform;

	[SerializeField]
	private UnityEngine.AddressableAssets.AssetReference hierarchyPrefab;

	[SerializeField]
	private UnityEngine.AddressableAssets.AssetReference inspectorPrefab;

	[SerializeField]
	private Transform hierarchyTransform;

	[SerializeField]
	private Transform inspectorTransform;

	private Coroutine savingCoroutine;

	protected override void Awake() {
		base.Awake();

		if (localPlayerJoins != null) {
			foreach (UIConstantLocalPlayerJoin joinElement in localPlayerJoins) {
				joinElement?.ForceHide();
			}
		}

		if (savingTransform) {
			savingTransform.gameObject.SetActive(false);
		}
	}

	private void OnEnable() {
		SaveGameManager.onPreSave += OnPreSave;
	}

	private void OnDisable() {
		SaveGameManager.onPreSave -= OnPreSave;
	}

	private void OnPreSave() {
		// Stopping the old coroutine first keeps an earlier timer from hiding the icon during a
		// newer save.
		if (savingCoroutine != null) {
			StopCoroutine(savingCoroutine);
		}
		savingCoroutine = StartCoroutine(Saving());
	}

	public void ShowLocalPlayerJoin(Rewired.Player player) {
		if (player == null)
			return;

		int id = player.id;
		// The Rewired player id doubles as the index into localPlayerJoins; ids with no matching
		// slot are ignored.
		if (id < 0 || id >= localPlayerJoins.Length)
			return;

		localPlayerJoins[id]?.Show(player);
	}

	public void HideLocalPlayerJoin(Rewired.Player player) {
		if (player == null)
			return;

		int id = player.id;
		if (id < 0 || id >= localPlayerJoins.Length)
			return;

		localPlayerJoins[id].Hide();
	}

	public void ShowSavingIcon() {
		if (savingTransform) {
			savingTransform.gameObject.SetActive(true);
		}
	}

	public void HideSavingIcon() {
		if (savingTransform) {
			savingTransform.gameObject.SetActive(false);
		}
	}

	private IEnumerator Saving() {
		ShowSavingIcon();
		yield return new WaitForSeconds(3f);
		HideSavingIcon();
		// Clearing the handle tells OnPreSave that no timer is running.
		savingCoroutine = null;
	}

	#region IUIElement

	public virtual bool IsShowing() {
		return gameObject.activeInHierarchy;
	}

	public virtual void Show() {
		if (!IsShowing()) {
			gameObject.SetActive(true);
		}
	}

	public virtual void Hide() {
		if (IsShowing()) {
			gameObject.SetActive(false);
		}
	}

	public virtual void Toggle() {
		if (IsShowing()) {
			Hide();
		} else {
			Show();
		}
	}

	#endregion

}
