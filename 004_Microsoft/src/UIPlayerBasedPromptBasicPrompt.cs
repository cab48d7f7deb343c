/*
 * Builds a modal prompt with a title, a description and one button per PromptButtonAction. Each
 * call destroys the previous buttons and instantiates the prefab under the layout. Each action
 * initialises its own button, the buttons are linked left and right into a wrap-around ring, and
 * the first is selected. Any click hides the prompt, which restores the earlier selection,
 * re-enables gameplay input and hides the cursor.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

public class UIPlayerBasedPromptBasicPrompt : UIPlayerBasedElement
{
    [SerializeField] private TextMeshProUGUI titleText;
    [SerializeField] private TextMeshProUGUI descriptionText;
    [SerializeField] private GameObject promptButton;
    [SerializeField] private HorizontalLayoutGroup buttonLayout;

    private GameObject previousSelected;

    protected override void Awake()
    {
        base.Awake();
    }

    public void ShowPrompt(string title, string description, params PromptButtonAction[] actions)
    {
        // Returns before touching anything when the prefab or layout is missing or actions is
        // null. An empty array still shows the prompt, with no buttons.
        if (!promptButton || !buttonLayout || actions == null)
        {
            return;
        }

        DeletePrevious();

        if (titleText)
        {
            titleText.text = title;
        }

        if (descriptionText)
        {
            descriptionText.text = description;
        }

        // Captured before Show so Hide can return focus to whatever was selected before the prompt
        // appeared.
        previousSelected = GetSelected();

        Button first = null;
        Button previous = null;

        Show();

        foreach (PromptButtonAction prompt in actions)
        {
            GameObject instance = Instantiate(promptButton, buttonLayout.transform, false);
            if (instance)
            {
                Button button = instance.GetComponentInChildren<Button>();
                if (button)
                {
                    prompt.InitalizeButton(instance, button);
                    buttons.Add(instance);
                    // Hide is added after InitalizeButton, so it runs after any listener that call
                    // adds.
                    button.onClick.AddListener(Hide);

                    if (!first)
                    {
                        first = button;
                    }

                    // Each button links left to the one before it, and that one links right back.
                    // With A, B, C: B.left = A, A.right = B, C.left = B, B.right = C.
                    Navigation navigation = button.navigation;
                    navigation.selectOnLeft = previous;
                    button.navigation = navigation;

                    if (previous)
                    {
                        Navigation previousNavigation = previous.navigation;
                        previousNavigation.selectOnRight = button;
                        previous.navigation = previousNavigation;
                    }

                    previous = button;
                }
            }
        }

        // Closes the ring with A.left = C and C.right = A. With one button, first and previous are
        // the same button, so it points at itself both ways.
        if (first && previous)
        {
            Navigation firstNavigation = first.navigation;
            firstNavigation.selectOnLeft = previous;
            first.navigation = firstNavigation;

            Navigation previousNavigation = previous.navigation;
            previousNavigation.selectOnRight = first;
            previous.navigation = previousNavigation;
            SetFirstSelected(first.gameObject, true);
        }
    }

    public override void Hide()
    {
        base.Hide();

        SetSelected(previousSelected);
        SetGameplayInputEnabled(true);
        SetCursorVisible(false);
    }

    public void HidePrompt()
    {
        Hide();
    }

    public override void Show()
    {
        base.Show();

        SetGameplayInputEnabled(false);
        SetCursorVisible(true);
    }

    private void DeletePrevious()
    {
        foreach (GameObject button in buttons)
        {
            Destroy(button);
        }
        buttons.Clear();
    }

    /// <summary>
    /// Instantiated button roots from the last ShowPrompt. DeletePrevious destroys them at the next
    /// call.
    /// </summary>
    List<GameObject> buttons = new List<GameObject>();
}
