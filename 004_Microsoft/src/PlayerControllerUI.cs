/*
 * Lets a player's controller put UI on that player's own screen: gameplay canvas elements, job
 * info sheets, prompts and a counter. Awake subscribes to the controller's UI-assigned and spawn
 * events. The PlayerBasedUI reference arrives through that event, or in NetworkStart if the
 * controller already holds it. Until it arrives, addressable creation requests wait in a one-shot
 * delegate that runs on assignment, while synchronous creation, job sheets and prompts are
 * dropped. At most one job info element is tracked at a time, and showing another or the local
 * player's respawn hides it.
 */
using System;
using ModWobblyLife.UI;
using TMPro;
using UMod.Input;
using UnityEngine;
using Action = System.Action;
using HawkNetworking;
using ModPlayerCharacter = ModWobblyLife.ModPlayerCharacter;
using UMod.AssetLib;
using UnityEngine.UI;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public class PlayerControllerUI : HawkNetworkSubBehaviour
{
    private PlayerController playerController;
    private PlayerBasedUI playerBasedUI;
    private UIJobInfoElement activeJobInfoElement;
    /// <summary>
    /// Requests queued while playerBasedUI is null. They are invoked once on assignment and then
    /// cleared, so each queued request runs a single time.
    /// </summary>
    private System.Action onPlayerBasedAssigned;

    void Awake()
    {
        playerController = GetComponent<PlayerController>();
        playerController.onPlayerBasedUIAssigned += OnPlayerBakedUIAssigned;
        playerController.onPlayerSpawned += OnPlayerSpawned;
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Picks up a UI the controller already holds, since the event only reports assignments.
        // Going through the handler also flushes any queued requests.
        if (playerController.GetPlayerBasedUI())
        {
            OnPlayerBakedUIAssigned(playerController.GetPlayerBasedUI());
        }
    }

    private void OnPlayerBakedUIAssigned(PlayerBasedUI playerBasedUI)
    {
        this.playerBasedUI = playerBasedUI;
        onPlayerBasedAssigned?.Invoke();
        // Clearing after the invoke keeps a later reassignment from replaying requests that
        // already ran.
        onPlayerBasedAssigned = null;
    }

    public ModUIElement CreateUIOnGameplayCanvas(ModUIElement prefab)
    {
        UIElement uiElement = null;
        // The component is added to the prefab's own GameObject. A ModUIPlayerBasedCanvas gets a
        // UIPlayerBasedCanvas and any other mod element gets a UIPlayerBasedElement.
        if (prefab is ModUIPlayerBasedCanvas)
            uiElement = prefab.gameObject.GetOrAddComponent<UIPlayerBasedCanvas>();

        else
            uiElement = prefab.gameObject.GetOrAddComponent<UIPlayerBasedElement>();

        if (uiElement)
        {
            // Instantiates through the UIElement overload, then finds the ModUIElement on the new
            // instance and links it to its UIElement. Null is returned if any step fails.
            var element = CreateUIOnGameplayCanvas(uiElement);
            if (element)
            {
                if (element.TryGetComponent(out ModUIElement modUIElement))
                {
                    modUIElement.AssignUIElement(element);
                    return modUIElement;
                }
            }
        }

        return null;
    }

    

    /// <summary>
    /// Synchronous and not deferred. It logs and returns null when the UI isn't assigned, and
    /// returns null without a log when the external canvas is missing.
    /// </summary>
    public UIElement CreateUIOnGameplayCanvas(UIElement prefab)
    {
        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();

            if (gameplayCanvas)
            {
                UIPlayerBasedCanvas canvas = gameplayCanvas.GetExternalCanvas();

                if (canvas)
                {
                    return canvas.Create(prefab);
                }
            }
            else
            {
                Debug.LogError("Something went wrong");
            }
        }
        else
        {
            Debug.LogError("PlayerBasedUI doesn't exist yet");
        }

        return null;
    }

    

    /// <summary>
    /// Unlike the synchronous overload, a missing UI defers the request instead of failing. If the
    /// gameplay or external canvas is missing, onComplete is never called.
    /// </summary>
    public void CreateUIOnGameplayCanvas(AssetReference prefab, Action<UIElement> onComplete)
    {
        if (playerBasedUI)
        {
            var gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();

            if (gameplayCanvas)
            {
                var canvas = gameplayCanvas.GetExternalCanvas();

                if (canvas)
                {
                    canvas.CreateAddressable(prefab, onComplete);
                }
            }
            else
            {
                Debug.LogError("Something went wrong");
                return;
            }
        }
        else
        {
            // Re-enters this method after assignment, when playerBasedUI is set and the normal
            // path runs.
            onPlayerBasedAssigned += () =>
            {
                CreateUIOnGameplayCanvas(prefab, onComplete);
            };
        }
    }

    /// <summary>
    /// Does nothing, and queues nothing, if the UI, job canvas or job info container is missing.
    /// </summary>
    public void ShowJobInfo(JobDispensorBehaviour jobDispensorBehaviour, AssetReference prefab, Action<PlayerController> acceptJobAction, Action<PlayerController> declineJobAction)
    {
        if (playerBasedUI)
        {
            var jobCanvas = playerBasedUI.GetUIJobCanvas();
            if (jobCanvas)
            {
                var jobInfo = jobCanvas.GetUIJobInfo();

                if (jobInfo)
                {
                    jobInfo.CreateAddressable(prefab, (UIElement x) =>
                    {
                        // Hide all others
                        HideJobInfo();

                        // HideJobInfo runs first, so any previous sheet is hidden and untracked
                        // before the new one is stored.
                        activeJobInfoElement = x as UIJobInfoElement;

                        if (activeJobInfoElement)
                        {
                            // This local copy lets the onHide handler release this exact element
                            // even after activeJobInfoElement is replaced or cleared.
                            UIJobInfoElement infoElement = activeJobInfoElement;
                            activeJobInfoElement.onHide += () => AddressablesHelper.DestroyRelease(infoElement.gameObject);
                            activeJobInfoElement.Show(jobDispensorBehaviour, acceptJobAction, declineJobAction);
                        }
                        else
                        {
                            Debug.LogError($"This { x.gameObject.name } isn't of type { typeof(UIJobInfoElement) }");
                            // An instance of the wrong type is released at once so it doesn't
                            // linger on the job canvas.
                            AddressablesHelper.DestroyRelease(x.gameObject);
                        }

                    });
                }
            }
        }
    }

    private void OnPlayerSpawned(PlayerController controller, PlayerCharacter character)
    {
        // Only the local player's respawn closes the sheet; remote players spawning have no
        // effect.
        if (controller && controller.IsLocal())
        {
            HideJobInfo();
        }
    }

    public void HideJobInfo()
    {
        if (activeJobInfoElement)
        {
            activeJobInfoElement.Hide();
            // The reference is cleared straight away, so GetActiveJobInfo stops reporting this
            // element while its object survives for up to 5 seconds.
            Destroy(activeJobInfoElement.gameObject, 5f);
            activeJobInfoElement = null;


        }

        // Also tells the job canvas to hide its job info UI, which covers sheets that were never
        // tracked here.
        if (playerBasedUI)
        {
            var jobCanvas = playerBasedUI.GetUIJobCanvas();
            if (jobCanvas)
            {
                jobCanvas.HideJobInfoUI();
            }
        }
    }

    

    
    /// <summary>
    /// The prompt is dropped, not queued, when the UI or prompt canvas isn't available.
    /// </summary>
    public void Prompt(string title, string description, params PromptButtonAction[] actions)
    {
        if (playerBasedUI)
        {
            UIPlayerBasedPromptCanvas promptCanvas = playerBasedUI.GetUIPromptCanvas();

            if (promptCanvas)
            {
                promptCanvas.ShowPrompt(title, description, actions);
            }
        }
    }
    

    /// <summary>
    /// This method and the counter methods after it read the UI from playerController rather than
    /// the cached field. They therefore work as soon as the controller has a UI, even before this
    /// component's handler ran.
    /// </summary>
    public void PromptCounter(GameplayCounterPromptDisplayData displayData, int current, int outof = -1)
    {
        if (playerController)
        {
            var playerBasedUI = playerController.GetPlayerBasedUI();

            if (playerBasedUI)
            {
                var gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();

                if (gameplayCanvas)
                {
                    var genericCanvas = gameplayCanvas.GetGenericCanvas();

                    if (genericCanvas)
                    {
                        genericCanvas.PromptCounter(displayData, current, outof);
                    }
                }
            }
        }

    }

    /// <summary>
    /// Returns false when any link from controller to counter is missing.
    /// </summary>
    public bool IsPromptCounterShowing()
    {
        if (playerController)
        {
            var playerBasedUI = playerController.GetPlayerBasedUI();

            if (playerBasedUI)
            {
                var gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();

                if (gameplayCanvas)
                {
                    var genericCanvas = gameplayCanvas.GetGenericCanvas();

                    if (genericCanvas)
                    {
                        var counter = genericCanvas.GetCounter();

                        if (counter)
                        {
                            return counter.IsShowing();
                        }
                    }
                }
            }
        }


        return false;
    }

    /// <summary>
    /// The handle is forwarded unchanged to the counter, and UnlockPromptCounter passes its own
    /// handle the same way.
    /// </summary>
    public void LockPromptCounter(object handle)
    {
        if (playerController)
        {
            var playerBasedUI = playerController.GetPlayerBasedUI();

            if (playerBasedUI)
            {
                var gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();

                if (gameplayCanvas)
                {
                    var genericCanvas = gameplayCanvas.GetGenericCanvas();

                    if (genericCanvas)
                    {
                        var counter = genericCanvas.GetCounter();

                        if (counter)
                        {
                            counter.Lock(handle);
                        }
                    }
                }
            }
        }
    }

    public void UnlockPromptCounter(object handle)
    {
        if (playerController)
        {
            var playerBasedUI = playerController.GetPlayerBasedUI();

            if (playerBasedUI)
            {
                var gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();

                if (gameplayCanvas)
                {
                    var genericCanvas = gameplayCanvas.GetGenericCanvas();

                    if (genericCanvas)
                    {
                        var counter = genericCanvas.GetCounter();

                        if (counter)
                        {
                            counter.Unlock(handle);
                        }
                    }
                }
            }
        }
    }

    public PlayerBasedUI GetPlayerBasedUI()
    {
        return playerBasedUI;
    }

    /// <summary>
    /// Relies on Unity's object-to-bool conversion, so it is true whenever GetActiveJobInfo returns
    /// a live element.
    /// </summary>
    public bool IsShowingJobSheet()
    {
        return GetActiveJobInfo();
    }

    /// <summary>
    /// Prefers the element tracked here. Otherwise it asks the job info container for its active
    /// element, so sheets shown through other paths still count.
    /// </summary>
    public UIJobInfoElement GetActiveJobInfo()
    {
        if (activeJobInfoElement)
        {
            return activeJobInfoElement;
        }

        if (playerBasedUI)
        {
            var jobCanvas = playerBasedUI.GetUIJobCanvas();
            if (jobCanvas && jobCanvas.GetUIJobInfo())
            {
                return jobCanvas.GetUIJobInfo().GetActiveJobInfo();
            }
        }

        return null;
    }
}
