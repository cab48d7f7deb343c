/*
 * Displays the player's money and animates changes to it. AssignPlayerController subscribes to the
 * employment component's money event; nonzero changes are queued and Update plays them one at a
 * time through moneyAdd, writing each new total when its add animation finishes. The panel hides
 * itself after three idle seconds once the queue is empty, no lock handles are held and no
 * animation is playing. The counter sprite is loaded through Addressables, and the previous load
 * is released on reload and on destroy.
 */
using UnityEngine;
using TMPro;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

[RequireComponent( typeof( Animator ) )]
public class UIPlayerBasedGameplayMoney : UIPlayerBasedElement {
    /// <summary>
    /// Idle seconds, counted with an empty queue and no locks, before Update hides the panel.
    /// </summary>
    private const float TimeTillHide = 3f;

    [SerializeField]
    private TextMeshProUGUI moneyText;

    [SerializeField]
    private UIPlayerBasedGameplayMoneyAdd moneyAdd;

    [SerializeField]
    private Image counterImage;

    private Animator animator;

    /// <summary>
    /// Key is the change and Value is the resulting total; a +50 change to 150 shows 150 only once
    /// its add animation completes.
    /// </summary>
    private Queue<KeyValuePair<int, int>> moneyQueue = new Queue<KeyValuePair<int, int>>();
    /// <summary>
    /// Removing a handle drops only one occurrence, so a handle locked twice needs two Unlock
    /// calls; null handles are ignored by both methods.
    /// </summary>
    private List<object> lockHandles = new List<object>();
    /// <summary>
    /// Time of last activity; Show, every Update with queued changes, and each idle check reset it.
    /// </summary>
    private float time;

    private AsyncOperationHandle<Sprite> counterImageHandle;

    private PlayerControllerEmployment employment;

    protected override void Awake() {
        base.Awake();

        animator = GetComponent< Animator >();

        if (animator) {
            animator.keepAnimatorStateOnDisable = true;
        }

        moneyAdd?.ForceHide();

        // If the element is force-hidden while changes are still queued, this handler shows it
        // again so Update can keep draining the queue.
        onForceHide += () => {
            if (moneyQueue.Count > 0) {
                Show();
            }
        };
    }

    protected override void OnDisable() {
        base.OnDisable();

        if (animator) {
            animator.SetTrigger( "tShow" );
        }
    }

    private void OnDestroy() {
        if (employment) {
            employment.onLocalMoneyChanged -= OnLocalMoneyChanged;
        }

        if (counterImageHandle.IsValid()) {
            Addressables.Release(counterImageHandle);
        }
    }

    public override void AssignPlayerController(PlayerController playerController) {
        base.AssignPlayerController(playerController);

        // Unsubscribing from the previous employment first keeps events from reaching this element
        // twice after reassignment.
        if (employment) {
            employment.onLocalMoneyChanged -= OnLocalMoneyChanged;
        }

        // playerController must be non-null here, since it is dereferenced without a check.
        employment = playerController.GetPlayerControllerEmployment();
        if (employment) {
            employment.onLocalMoneyChanged += OnLocalMoneyChanged;
        }

        // Resets the text to 0 until the next money event arrives.
        MoneyChanged(0);
    }

    private void OnLocalMoneyChanged(int amount, int money) {
        if (!IsShowing()) {
            Show();   
        }

        // A zero change writes the total immediately and queues nothing; for example (0, 200)
        // shows 200 at once.
        if (amount == 0) {
            MoneyChanged(money);
            return;
        }

        moneyQueue.Enqueue(new KeyValuePair<int, int>(amount, money));
    }

    private void MoneyChanged(int money) {
        if (moneyText) {
            moneyText.text = money.ToString();
        }
    }

    public void Lock(object handle) {
        if (handle != null) {
            lockHandles.Add(handle);
        }
    }

    public void Unlock(object handle) {
        if (handle != null) {
            lockHandles.Remove(handle);
        }
    }

    public override void Show() {
        // The idle timer is refreshed even when the panel is already showing, which restarts the
        // three-second countdown.
        time = Time.time;

        if (!IsShowing()) {
            base.Show();

            if (animator) {
                animator.SetTrigger( "tShow" );
            }
        }
    }

    public override void Hide() {
        // This only sets the tHide trigger and does not call base.Hide.
        if (IsShowing() && animator) {
            animator.SetTrigger( "tHide" );
        }
    }

    void Update() {
        if (moneyQueue.Count > 0) {
            // Holding the timer at the current time while changes are pending means the hide
            // countdown only starts once the queue empties.
            time = Time.time;

            // Changes are played one at a time: the next one waits until the current animator
            // state finishes and moneyAdd is free.
            if (!IsPlayingAnimation() && moneyAdd && !moneyAdd.IsShowing()) {
                var amountMoney = moneyQueue.Dequeue();

                // The callback captures this pair's total, so the text moves in step with each
                // animation.
                moneyAdd.Show( amountMoney.Key, () => MoneyChanged(amountMoney.Value) );
            }
        } else {
            if (lockHandles.Count == 0 && Time.time - time >= TimeTillHide) {
                // Resetting the timer means that, while an animation is still playing, the hide
                // check runs again only after another three seconds.
                time = Time.time;

                if (!IsPlayingAnimation()) {
                    Hide();
                }
            }
        }
    }

    public bool IsPlayingAnimation() {
        if (animator) {
            // Layer 0 counts as playing while its normalized time is below 1; without an animator
            // this always returns true, so Update never dequeues or hides.
            return animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f;
        }

        return true;
    }
    
    public void SetCounterImage(AssetReferenceT<Sprite> counterImageRef) {
        if (counterImageHandle.IsValid()) {
            Addressables.Release(counterImageHandle);
        }
        
        // A null or invalid reference only releases the previous load and starts no new one.
        if (counterImageRef != null && counterImageRef.RuntimeKeyIsValid()) {
            counterImageHandle = Addressables.LoadAssetAsync<Sprite>(counterImageRef);
            counterImageHandle.Completed += CounterImageHandle_Completed;
        }
    }

    private void CounterImageHandle_Completed(AsyncOperationHandle<Sprite> handle) {
        // A failed load leaves the current sprite in place.
        if (handle.Status == AsyncOperationStatus.Succeeded && counterImage) {
            counterImage.sprite = handle.Result;
        }
    }
}
