/*
 * Manages an optional money element and an optional counter element on a player canvas,
 * force-hiding both in Awake and hiding the counter on disable. Money visibility works through
 * lock handles: ShowMoney shows the element and locks it with the caller's handle, while HideMoney
 * only releases that handle and leaves the element to hide itself once no locks remain.
 * ChangeMoneyInstance swaps in a fresh money element built from a prefab.
 */
using UnityEngine;
using TMPro;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public class UIPlayerBasedGameplayGenericCanvas : UIPlayerBasedCanvas {
    [SerializeField]
    private UIPlayerBasedGameplayMoney money;

    [SerializeField]
    private UIPlayerBasedGameplayCounter counter;

    protected override void Awake() {
        base.Awake();

        money?.ForceHide();
        counter?.ForceHide();
    }

    protected override void OnDisable() {
        base.OnDisable();

        if (counter) {
            counter.Hide();
        }
    }

    public void ChangeMoneyInstance(UIPlayerBasedGameplayMoney moneyPrefab) {
        if (moneyPrefab) {
            // The new instance is built before the old one is destroyed; a null prefab leaves the
            // current element untouched.
            var newMoney = Create(moneyPrefab) as UIPlayerBasedGameplayMoney;

            if (money) {
                Destroy(money.gameObject);
            }

            // Lock handles held on the replaced element are not carried over, so callers must lock
            // the new one again.
            money = newMoney; 
        }
    }

    public void SetMoneyCounterImage(AssetReferenceT<Sprite> spriteRef) {
        if (money) {
            money.SetCounterImage(spriteRef);
        }
    }

    public void ShowMoney(object lockHandle) {
        if (money) {
            money.Show();
            money.Lock(lockHandle);
        }
    }

    public void HideMoney(object lockHandle) {
        if (money) {
            money.Unlock(lockHandle);
        }
    }

    public void PromptCounter(GameplayCounterPromptDisplayData displayData, int current, int outof) {
        // An outof of -1 means there is no upper bound: current 5 with outof 3 is ignored, but
        // current 5 with outof -1 is passed on.
        if (current > outof && outof != -1) {
            return;
        }

        if (counter) {
            counter.Prompt(displayData, current, outof);
        }
    }

    public UIPlayerBasedGameplayCounter GetCounter() {
        return counter;
    }
}
