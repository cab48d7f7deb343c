/*
 * A song-number button that writes its number into every assigned text. It reports clicks to its
 * owner through the onButtonClicked delegate, passing itself so the owner can read the number.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UIPlayerBasedJukeBoxSongButton : UIElement
{
    public Action<UIPlayerBasedJukeBoxSongButton> onButtonClicked;

    [SerializeField] private TextMeshProUGUI[] numTexts = null;

    private int songNumber;

    protected override void Awake()
    {
        base.Awake();

        // Expects a Button component on the same GameObject.
        GetComponent<Button>().onClick.AddListener(OnButtonClicked);
    }

    public void SetSongNumber(int songNumber)
    {
        this.songNumber = songNumber;

        if(numTexts != null)
        {
            for (int i = 0; i < numTexts.Length; i++)
            {
                numTexts[i].text = songNumber.ToString();
            }
        }        
    }

    private void OnButtonClicked()
    {
        // This needs a subscriber, and the jukebox canvas attaches one right after it creates each
        // button.
        onButtonClicked.Invoke(this);
    }

    public int GetSongNumber()
    {
        return songNumber;
    }
}
