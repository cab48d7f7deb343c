/*
 * Applies the saved brightness and contrast, clamped to fixed ranges, to this camera's SimpleLUT
 * and to the SimpleLUT on its UI camera. If the UI camera has none, the component is first copied
 * onto it. This runs when the component is enabled and on every settings-applied event.
 */
using DigitalRuby.SimpleLUT;
using UnityEngine;

public class GameplayCameraSimpleLUT : MonoBehaviour
{
    /// <summary>
    /// Clamp bounds for the saved values: brightness from -0.8 to 1, contrast from -0.5 to 1.
    /// </summary>
    public const float Brightness_Min = -0.8f;
    public const float Brightness_Max = 1f;
    public const float Contrast_Min = -0.5f;
    public const float Contrast_Max = 1f;

    SimpleLUT simpleLUT;
    GameplayCamera gameplayCamera;

    void Awake()
    {
        gameplayCamera = GetComponent<GameplayCamera>();
        simpleLUT = GetComponent<SimpleLUT>();
    }

    void OnEnable()
    {
        SaveGameManager.onApplySettings += OnApplySettings;
        OnApplySettings();
    }

    void OnDisable()
    {
        SaveGameManager.onApplySettings -= OnApplySettings;
    }

    void OnApplySettings()
    {
        SaveGraphicsData graphicsData = SaveGameManager.Instance.GetGraphicsData();
        if (graphicsData == null)
        {
            return;
        }
        ApplySimpleLUT(simpleLUT, graphicsData);

        if (gameplayCamera)
        {
            UICamera uiCamera = gameplayCamera.GetUICamera();
            if (uiCamera)
            {
                SimpleLUT uiCameraSimpleLUT = uiCamera.GetComponent<SimpleLUT>();
                if (!uiCameraSimpleLUT)
                {
                    // The newly created copy still goes through ApplySimpleLUT below, so it ends
                    // up with the same clamped values.
                    uiCameraSimpleLUT = simpleLUT.CopyComponent(uiCamera.gameObject);
                }
                ApplySimpleLUT(uiCameraSimpleLUT, graphicsData);
            }
        }
    }

    void ApplySimpleLUT(SimpleLUT simpleLUT, SaveGraphicsData graphicsData)
    {
        if (simpleLUT == null)
        {
            return;
        }
        // Example: a saved brightness of 1.5 becomes 1, and a contrast of -0.7 becomes -0.5.
        simpleLUT.Brightness = Mathf.Clamp(graphicsData.brightness, Brightness_Min, Brightness_Max);
        simpleLUT.Contrast = Mathf.Clamp(graphicsData.contrast, Contrast_Min,Contrast_Max);
    }

    /// <summary>
    /// Unlike OnApplySettings, this hands the whole component to CopyComponent or
    /// CopyComponentValues rather than setting only brightness and contrast. It does nothing when
    /// this camera has no SimpleLUT.
    /// </summary>
    public void ApplySimpleLUTToUI()
    {
        if (!simpleLUT)
        {
            return;
        }

        if (gameplayCamera)
        {
            UICamera uiCamera = gameplayCamera.GetUICamera();
            if (uiCamera)
            {
                SimpleLUT uiCameraLUT = uiCamera.GetComponent<SimpleLUT>();
                if (!uiCameraLUT)
                {
                    simpleLUT.CopyComponent(uiCamera.gameObject);
                }
                else
                {
                    simpleLUT.CopyComponentValues(uiCameraLUT);
                }
            }
        }
    }
    public SimpleLUT GetSimpleLUT()
    {
        return simpleLUT;
    }
}
