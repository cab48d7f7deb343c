/*
 * Draws an on-screen debug overlay with a common mission's title and the value of each of its
 * variables. Show destroys any previous overlay and adds a fresh component to the mission's
 * GameObject, storing it in the static DebugInstance; Hide destroys it. Awake builds a
 * half-transparent black 1x1 background texture for the label style, OnDestroy destroys it, and
 * OnGUI redraws the labels on each GUI pass.
 */
using UnityEngine;

public class WorldMissionCommonDebug : MonoBehaviour
{
    public static WorldMissionCommonDebug DebugInstance;
    private GUIStyle labelStyle;
    private WorldMissionCommon missionCommon;
    private Texture2D backgroundTexture;
    public static void Show(WorldMissionCommon missionCommon)
    {
        if (DebugInstance)
        {
            Destroy(DebugInstance);
        }

        // Objects outside a loaded scene, such as prefab assets, get no overlay.
        if (!missionCommon || !missionCommon.gameObject.scene.IsValid())
        {
            return;
        }
        DebugInstance = missionCommon.gameObject.AddComponent<WorldMissionCommonDebug>();
    }

    public static void Hide()
    {
        if (DebugInstance)
        {
            Destroy(DebugInstance);
        }
    }

    private void Awake()
    {
        missionCommon = GetComponent<WorldMissionCommon>();

        // Runtime-created texture stretched behind every label; it has to be destroyed by hand in
        // OnDestroy.
        backgroundTexture = new Texture2D(1, 1);
        backgroundTexture.SetPixel(0, 0, new Color(0, 0, 0, 0.5f));
        backgroundTexture.Apply();

        labelStyle = new GUIStyle();
        labelStyle.fontSize = 23;
        labelStyle.normal.textColor = Color.white;
        labelStyle.normal.background = backgroundTexture;
    }

    private void OnDestroy()
    {
        if (backgroundTexture)
        {
            Destroy(backgroundTexture);
        }
    }

    private void OnGUI()
    {
        // The overlay draws nothing while the GameInstance debug display is showing.
        if (UnitySingleton<GameInstance>.Instance && UnitySingleton<GameInstance>.GetRawInstance().IsDebugShowing())
        {
            return;
        }

        if (!missionCommon)
        {
            return;
        }

        GUILayout.Label("Mission: " + missionCommon.GetWorldMissionInfo().GetMissionTitle(), labelStyle);
        GUILayout.Label("-----Variables------", labelStyle);
        foreach (WorldMissionCommonVariable variable in missionCommon.GetVariables())
        {
            // Each value is fetched by GUID on every GUI pass, so changes show up immediately.
            GUILayout.Label(variable.name + " Value: " +  missionCommon.GetVariable(variable.guid),
                labelStyle);
        }
    }
}
