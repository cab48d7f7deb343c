/*
 * Makes a Unity Button behave as a two-state checkbox by swapping the image sprite and the four
 * transition sprites between a checked group and an unchecked group. Each click flips the stored
 * flag through SetChecked. SetChecked also runs from OnValidate, so changes in the inspector
 * refresh the sprites in the editor. Every call raises onCheckboxUpdated with the new value.
 * ButtonCheck finds the Button lazily and registers the click listener, so SetChecked works even
 * when it is called before Awake.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[ExecuteInEditMode]
[DisallowMultipleComponent]
[RequireComponent(typeof(Button))]
public class UIButtonCheckbox : MonoBehaviour
{
	[SerializeField] private Sprite checkedDefault;
	[SerializeField] private Sprite checkedSelected;
	[SerializeField] private Sprite checkedHighlighted;
	[SerializeField] private Sprite checkedPressed;
	[SerializeField] private Sprite checkedDisabled;


	[SerializeField] private Sprite uncheckedDefault;
	[SerializeField] private Sprite uncheckedSelected;
	[SerializeField] private Sprite uncheckedHighlighted;
	[SerializeField] private Sprite uncheckedPressed;
	[SerializeField] private Sprite uncheckedDisabled;

    /// <summary>
    /// Serialized so the state chosen in the inspector is reapplied by OnValidate.
    /// </summary>
    [SerializeField] private bool bChecked = false;

    public Action<bool> onCheckboxUpdated;

    private Button button;

	private void Awake()
	{
		ButtonCheck();
	}

	/// <summary>
	/// Adds the listener only while button is still unset, so repeated calls never register
	/// OnButtonPressed twice; if no Button is found, the next call tries again.
	/// </summary>
	private void ButtonCheck()
	{
		if (!button)
		{
			button = GetComponent<Button>();
			if (button)
			{
				button.onClick.AddListener(OnButtonPressed);
			}
		}
	}

	private void OnValidate()
	{
		SetChecked(bChecked);
	}

	private void OnButtonPressed()
	{
		SetChecked(!bChecked);
	}
	
	
	
	public void SetChecked(bool bChecked)
	{
		ButtonCheck();
		this.bChecked = bChecked;
		if (button)
		{
			// SpriteState is a struct, so this copy is edited and then written back; changing the
			// copy alone would never reach the button.
			SpriteState spriteState = button.spriteState;
            if (bChecked)
            {
	            if (button.image)
	            {
		            button.image.sprite = checkedDefault;
	            }
                spriteState.pressedSprite = checkedPressed;
                spriteState.selectedSprite = checkedSelected;
                spriteState.disabledSprite = checkedDisabled;
                spriteState.highlightedSprite = checkedHighlighted;
            }
            else
            {
	            if (button.image)
	            {
		            button.image.sprite = uncheckedDefault;
	            }
                spriteState.pressedSprite = uncheckedPressed;
                spriteState.selectedSprite = uncheckedSelected;
                spriteState.disabledSprite = uncheckedDisabled;
                spriteState.highlightedSprite = uncheckedHighlighted;
            }
            button.spriteState = spriteState;
		}
        
        // Raised even when the value did not change and even when no Button was found, including
        // from OnValidate in the editor.
        onCheckboxUpdated?.Invoke(bChecked);
	}
}
