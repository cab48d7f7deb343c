/*
 * Shows a projector-based blob shadow only when the saved graphics settings disable shadows. It
 * checks again on enable and whenever settings are applied, and it unsubscribes on disable.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class ShadowBlob : MonoBehaviour
{
    [SerializeField]
    private Projector projector;

    private void OnEnable()
    {
        SaveGameManager.onApplySettings += OnApplySettings;
        OnApplySettings();
    }

    private void OnDisable()
    {
        SaveGameManager.onApplySettings -= OnApplySettings;
    }

    private void OnApplySettings()
    {
        SaveGraphicsData graphicsData = SaveGameManager.Instance.GetGraphicsData();
        if (graphicsData != null)
        {
            // When no graphics data is available, the projector is left as it is.
            SetVisible(graphicsData.shadows == UnityEngine.ShadowQuality.Disable);
        }
    }

    private void SetVisible(bool bVisible)
    {
        if (projector != null)
        {
            projector.enabled = bVisible;
        }
    }
}
