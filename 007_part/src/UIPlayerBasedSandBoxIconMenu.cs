/*
 * Fills a UI panel with one instantiated button per icon item of a sandbox menu and wires explicit
 * controller navigation between them. Show rebuilds the buttons from scratch, links left, right,
 * up and down in grid order when a grid layout is assigned, and routes the top and bottom edges to
 * the back button so it joins the navigation loop. Hiding the panel destroys the buttons, and each
 * button releases its own icon reference when destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

public class UIPlayerBasedSandBoxIconMenu : UIPlayerBasedElement
{
    [SerializeField] private UIPlayerBasedSandBoxIconMenuButton iconButtonPrefab = null;
    [SerializeField] private RectTransform content = null;
    [SerializeField] private GridLayoutGroup gridLayout = null; // Optional

    private List<UIPlayerBasedSandBoxIconMenuButton> menuButtons = new List<UIPlayerBasedSandBoxIconMenuButton>();

    public void Show(SandboxMenuBase menu, Button backButton)
    {
        // Without a prefab nothing is rebuilt or shown, so buttons from an earlier Show stay as
        // they were.
        if (!iconButtonPrefab)
        {
            return;
        }

        ClearMenu();

        if (menu != null)
        {
            // The typed foreach casts each item, so every item from GetMenu must be a
            // SandboxMenuItemIcon; null items are skipped.
            foreach (SandboxMenuItemIcon menuItem in menu.GetMenu())
            {
                if (menuItem != null)
                {
                    UIPlayerBasedSandBoxIconMenuButton menuButton = UnityEngine.Object.Instantiate(iconButtonPrefab, content, false);
                    if (menuButton)
                    {
                        menuButtons.Add(menuButton);
                        menuButton.Set(menuItem.iconTextureReference, menuItem.Invoke, GetPlayerController());
                    }
                }
            }
        }

        // Set all arrow navigation for grid.
        if (gridLayout)
        {
            // constraintCount is used as the number of buttons per row.
            int rowCount = gridLayout.constraintCount;
            for (int i = 0; i < menuButtons.Count; i++)
            {
                // Column of button i; e.g. with 4 per row, i = 5 is column 1, so left is 4, right
                // is 6, up is 1 and down is 9 if it exists.
                int colCount = i % rowCount;

                Button button = GetMenuButton(i)?.GetComponent<Button>();

                // Left and right stop at row edges instead of wrapping to the neighbouring row;
                // out-of-range indexes give null from GetMenuButton.
                Button leftButton = colCount != 0 ? GetMenuButton(i - 1)?.GetComponent<Button>() : null;
                Button rightButton = colCount != rowCount - 1 ? GetMenuButton(i + 1)?.GetComponent<Button>() : null;
                Button upButton = GetMenuButton(i - rowCount)?.GetComponent<Button>();
                Button downButton = GetMenuButton(i + rowCount)?.GetComponent<Button>();

                // Buttons with no row above or below link vertically to the back button.
                if (!upButton)
                {
                    upButton = backButton;
                }

                if (!downButton)
                {
                    downButton = backButton;
                }

                Navigation navigation = button.navigation;
                navigation.mode = Navigation.Mode.Explicit;
                navigation.selectOnLeft = leftButton;
                navigation.selectOnRight = rightButton;
                navigation.selectOnUp = upButton;
                navigation.selectOnDown = downButton;
                button.navigation = navigation;
            }
        }

        // Set back button navigation
        if (backButton)
        {
            Navigation navigation = backButton.navigation;
            navigation.mode = Navigation.Mode.Explicit;
            // The back button wraps: up goes to the last button and down to the first.
            navigation.selectOnUp = GetMenuButton(menuButtons.Count - 1)?.GetComponent<Button>();
            navigation.selectOnDown = GetMenuButton(0)?.GetComponent<Button>();
            backButton.navigation = navigation;
        }

        // Select first button.
        Button firsButton = GetMenuButton(0)?.GetComponent<Button>();
        // With no buttons, the back button gets the initial selection.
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

    public override void Hide()
    {
        base.Hide();
        // Buttons are destroyed on hide so the next Show starts from an empty list and their icon
        // references are released.
        ClearMenu();
    }

    private UIPlayerBasedSandBoxIconMenuButton GetMenuButton(int index)
    {
        if (index < 0 || index >= menuButtons.Count)
        {
            return null;
        }
        return menuButtons[index];
    }

    private void ClearMenu()
    {
        foreach (UIPlayerBasedSandBoxIconMenuButton menuButton in menuButtons)
        {
            Destroy(menuButton.gameObject);
        }

        menuButtons.Clear();
    }
}
