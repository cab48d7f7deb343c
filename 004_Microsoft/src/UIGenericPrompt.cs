/*
 * Builds a modal prompt with a title, a description and one button per PromptButtonAction.
 * ShowPrompt instantiates the button prefab into the layout, links the buttons left and right in a
 * ring and selects the leftmost. Show remembers the prior selection and pauses input; Hide
 * restores both and destroys the generated buttons.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Rewired;
using UnityEngine.SceneManagement;

public class UIGenericPrompt : UIElement
{
    [SerializeField]
    private TMPro.TextMeshProUGUI titleText;

    [SerializeField]
    private TMPro.TextMeshProUGUI descriptionText;

    [SerializeField]
    private GameObject promptButton;

    [SerializeField]
    private HorizontalLayoutGroup buttonLayout;

    private GameObject previousSelected;

    private List<GameObject> buttons = new List<GameObject>();

    public void ShowPrompt(string title, string description, params PromptButtonAction[] actions)
    {
        if (IsShowing())
        {
            return;
        }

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

        Button leftMost = null;
        Button previous = null;

        // Show runs before any button exists, so the selection it records is the one outside the
        // prompt.
        Show();
        
        foreach (PromptButtonAction action in actions)
        {
            GameObject button = Instantiate(promptButton, buttonLayout.transform, false);
            if (button)
            {
                Button buttonComponenet = button.GetComponentInChildren<Button>();
                if (buttonComponenet)
                {
                    // Hide is added before the action's listener, so a click closes the prompt
                    // first and then runs the action; Destroy is deferred until the end of the
                    // frame, so that listener still runs.
                    buttonComponenet.onClick.AddListener(Hide);

                    action.InitalizeButton(button, buttonComponenet);
                    this.buttons.Add(button);

                    if (!leftMost)
                    {
                        leftMost = buttonComponenet;
                    }

                    // Navigation is a struct, so it is copied, changed and assigned back. Each new
                    // button points left to the previous one, and the previous one points right to
                    // it.
                    Navigation navigation = buttonComponenet.navigation;
                    navigation.selectOnLeft = previous;
                    buttonComponenet.navigation = navigation;

                    if (previous)
                    {
                        navigation = previous.navigation;
                        navigation.selectOnRight = buttonComponenet;
                        previous.navigation = navigation;
                    }

                    previous = buttonComponenet;
                }
            }
        }

        // Closes the ring: with buttons A, B and C, A's left becomes C and C's right becomes A; a
        // single button points to itself both ways.
        if (leftMost && previous)
        {
            Navigation navigation = leftMost.navigation;
            navigation.selectOnLeft = previous;
            leftMost.navigation = navigation;

            navigation = previous.navigation;
            navigation.selectOnRight = leftMost;
            previous.navigation = navigation;

            SetFirstSelected(leftMost.gameObject, true);
        }
    }

    public void HidePrompt()
    {
        Hide();
    }

    public override void Show()
    {
        if (IsShowing())
        {
            return;
        }

        previousSelected = GetSelected();

        base.Show();

        PauseInput();
    }

    public override void Hide()
    {
        if (!IsShowing())
        {
            return;
        }

        SetSelected(previousSelected);

        base.Hide();

        ResumeInput();

        // Buttons are destroyed on every hide, so the list is empty before each new ShowPrompt.
        DeletePrevious();
    }

    private void DeletePrevious()
    {
        foreach (GameObject button in buttons)
        {
            Destroy(button);
        }

        buttons.Clear();
    }
}
