/*
 * Text button for sandbox menus that shows a title and, when clicked, passes its stored player to
 * the callback given by Set.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
[RequireComponent(typeof(Button))]
public class UIPlayerBasedSandBoxTextMenuButton : UIElement
{
    [SerializeField] private TextMeshProUGUI titleText = null;

    private Button button = null;
    private SandboxMenuItemCallback callback = null;
    private PlayerController playerController = null;

    protected override void Awake()
    {
        base.Awake();

        // RequireComponent guarantees the Button this lookup needs.
        button = GetComponent<Button>();
        button.onClick.AddListener(OnButtonClicked);
    }

    public void Set(string text, SandboxMenuItemCallback callback, PlayerController playerController)
    {
        this.callback = callback;
        this.playerController = playerController;

        if (titleText)
        {
            titleText.text = text;
        }
    }

    private void OnButtonClicked()
    {
        // Clicks are ignored until Set has supplied a player; a null callback is also skipped.
        if (playerController != null)
        {
            callback?.Invoke(playerController);
        }
    }
}
