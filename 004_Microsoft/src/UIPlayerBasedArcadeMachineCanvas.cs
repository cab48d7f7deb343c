using Rewired;

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// While showing, gameplay camera input is turned off and is turned back on when hidden.
/// </summary>
public class UIPlayerBasedArcadeMachineCanvas : UIPlayerBasedCanvas
{
    /* Variables */

    [SerializeField] private RawImage image;

    /* Functions */

    public void SetTextureDisplay (Texture texture)
    {
        if (image)
        {
            image.texture = texture;
        }
    }

    public override void Show ()
    {
        base.Show();

        SetGameplayCameraInputEnabled(false);
    }

    public override void Hide()
    {
        base.Hide();

        SetGameplayCameraInputEnabled(true);
    }
}
