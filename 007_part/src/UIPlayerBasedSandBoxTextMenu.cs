/*
 * Fills a vertical list with one instantiated button per text item of a sandbox menu and sets
 * explicit up/down navigation. The first and last buttons link to the back button, and the back
 * button links back to them, so navigation loops through the list and the back button. Buttons are
 * only cleared at the start of the next Show, since ClearMenu is called nowhere else.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedSandBoxTextMenu : UIPlayerBasedElement
{
    [SerializeField] private UIPlayerBasedSandBoxTextMenuButton textButtonPrefab = null;
    [SerializeField] private RectTransform content = null;

    private List<UIPlayerBasedSandBoxTextMenuButton> menuButtons = new List<UIPlayerBasedSandBoxTextMenuButton>();

    public void Show(SandboxMenuBase menu, Button backButton)
    {
        // Without a prefab nothing is rebuilt or shown.
        if (!textButtonPrefab)
        {
            return;
        }

        ClearMenu();

        if (menu != null)
        {
            // The typed foreach casts each item, so every item must be a SandboxMenuItemText; null
            // items are skipped.
            foreach (SandboxMenuItemText menuItem in menu.GetMenu())
            {
                if (menuItem != null)
                {
                    UIPlayerBasedSandBoxTextMenuButton menuButton = UnityEngine.Object.Instantiate(textButtonPrefab, content, false);
                    if (menuButton)
                    {
                        menuButtons.Add(menuButton);
                        menuButton.Set(menuItem.titleText, menuItem.Invoke, GetPlayerController());
                    }
                }
            }
            // Set all arrow navigation for list.
            for (int i = 0; i < menuButtons.Count; i++)
            {
                Button button = GetMenuButton(i)?.GetComponent<Button>();
                // E.g. with 3 buttons: button 0 goes up to back, button 2 goes down to back, and
                // back goes up to 2 and down to 0.
                Button upButton = GetMenuButton(i - 1)?.GetComponent<Button>();
                Button downButton = GetMenuButton(i + 1)?.GetComponent<Button>();

                if (!upButton)
                {
                    upButton = backButton;
                }

                if (!downButton)
                {
                    downButton = backButton;
                }

                // Navigation is a struct, so it is copied, edited and assigned back.
                Navigation navigation = button.navigation;
                navigation.mode = Navigation.Mode.Explicit;
                navigation.selectOnUp = upButton;
                navigation.selectOnDown = downButton;
                button.navigation = navigation;
            }

            // Set back button navigation
            if (backButton)
            {
                Navigation navigation = backButton.navigation;
                navigation.mode = Navigation.Mode.Explicit;
                navigation.selectOnUp = GetMenuButton(menuButtons.Count - 1)?.GetComponent<Button>();
                navigation.selectOnDown = GetMenuButton(0)?.GetComponent<Button>();
                backButton.navigation = navigation;
            }
        }

        // Select first button.
        Button firsButton = GetMenuButton(0)?.GetComponent<Button>();
        // An empty menu leaves the back button as the first selection.
        if (!firsButton)
        {
            SetFirstSelected(backButton.gameObject, false);
        }
        else
        {
            SetFirstSelected(firsButton.gameObject, false);
        }

        Show();
    }

    private UIPlayerBasedSandBoxTextMenuButton GetMenuButton(int index)
    {
        if (index < 0 || index >= menuButtons.Count)
        {
            return null;
        }
        return menuButtons[index];
    }

    private void ClearMenu()
    {
        foreach (UIPlayerBasedSandBoxTextMenuButton menuButton in menuButtons)
        {
            Destroy(menuButton.gameObject);
        }

        menuButtons.Clear();
    }
}
