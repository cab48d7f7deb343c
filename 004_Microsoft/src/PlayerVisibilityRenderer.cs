/*
 * Makes a group of child components visible only to chosen local players in split-screen play. A
 * flag set holds one bit per player (local ids 0 to 3), and a global switch can hide the group
 * from everyone. Start collects the child renderers, canvases, lights and SkinnedMeshEnableDisable
 * components. Before each gameplay camera culls, that camera's player bit decides whether they are
 * drawn or enabled for that view. Show, Hide, ShowAll and HideAll edit the flags and raise
 * onVisibilityUpdated, and subclasses extend these and the pre-cull hook.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerVisibilityRenderer : MonoBehaviour
{
    /// <summary>
    /// Maps a local player id to its flag; an id outside 0 to 3 throws an index exception in
    /// GetPlayerMask.
    /// </summary>
    private static PlayerVisibility[] PlayerMasks = { PlayerVisibility.Player0, PlayerVisibility.Player1, PlayerVisibility.Player2, PlayerVisibility.Player3 };

    [SerializeField][EnumFlag] protected PlayerVisibility visibility = PlayerVisibility.All;
    /// <summary>
    /// Master switch ANDed with the per-player flags; changing it through SetGlobalVisible does not
    /// raise onVisibilityUpdated.
    /// </summary>
    [SerializeField] protected bool bGlobalVisible = true;

    public Action<PlayerVisibility> onVisibilityUpdated;
    private List<Renderer> renderers;
    private List<Canvas> canvases;
    private List<Light> lights;
    private List<SkinnedMeshEnableDisable> skinnedMeshEnableDisables;

    /// <summary>
    /// Until Bake has run, OnCameraPreCull leaves every component untouched.
    /// </summary>
    private bool bBaked = false;

    protected virtual void Awake()
    {

    }

    protected virtual void Start()
    {
        Bake();
    }

    /// <summary>
    /// Can be called again to pick up later children, since the lists are cleared and reused;
    /// components attached after the last Bake are not toggled.
    /// </summary>
    public virtual void Bake()
    {
        bBaked = true;

        if (renderers == null)
        {
            renderers = new List<Renderer>();
        }
        else
        {
            renderers.Clear();
        }

        if (canvases == null)
        {
            canvases = new List<Canvas>();
        }
        else
        {
            canvases.Clear();
        }

        if (lights == null)
        {
            lights = new List<Light>();
        }
        else
        {
            lights.Clear();
        }

        if (skinnedMeshEnableDisables == null)
        {
            skinnedMeshEnableDisables = new List<SkinnedMeshEnableDisable>();
        }
        else
        {
            skinnedMeshEnableDisables.Clear();
        }

        GetComponentsInChildren(renderers);
        GetComponentsInChildren(canvases);
        GetComponentsInChildren(lights);
        GetComponentsInChildren(skinnedMeshEnableDisables);
    }

    protected virtual void OnEnable()
    {
        // Registers only in play mode; unregistering requires that the manager instance still
        // exists.
        if (Application.isPlaying && UnitySingleton<GameplayCameraManager>.Instance)
        {
            UnitySingleton<GameplayCameraManager>.GetRawInstance().onCameraPreCull.AddCallback(OnCameraPreCull);
        }
    }

    protected virtual void OnDisable()
    {
        if (Application.isPlaying && UnitySingleton<GameplayCameraManager>.InstanceExists)
        {
            UnitySingleton<GameplayCameraManager>.GetRawInstance().onCameraPreCull.RemoveCallback(OnCameraPreCull);
        }
    }

    protected virtual void OnCameraPreCull(GameplayCamera camera)
    {
        if (!bBaked)
        {
            return;
        }

        PlayerController playerController = camera.GetPlayerController();
        if (playerController != null)
        {
            PlayerVisibility playerMask = GetPlayerMask(playerController);
            // Example: with visibility Player0|Player2, a camera of local player 2 gives a nonzero
            // AND, so the group is visible to that view if bGlobalVisible is true; for player 1
            // the AND is zero and it is hidden.
            bool bVisible = ((visibility & playerMask) != 0) && bGlobalVisible;

            if (renderers != null)
            {
                // Walks backwards so RemoveAt on destroyed entries does not skip the next element;
                // the other three lists use the same pattern.
                for (int i = renderers.Count - 1; i >= 0; i--)
                {
                    if (renderers[i])
                    {
                        // forceRenderingOff hides the renderer for this camera's render without
                        // disabling the component.
                        renderers[i].forceRenderingOff = !bVisible;
                    }
                    else
                    {
                        renderers.RemoveAt(i);
                    }
                }
            }

            if (canvases != null)
            {
                for (int i = canvases.Count - 1; i >= 0; i--)
                {
                    if (canvases[i])
                    {
                        canvases[i].enabled = bVisible;
                    }
                    else
                    {
                        canvases.RemoveAt(i);
                    }
                }
            }

            if (lights != null)
            {
                for (int i = lights.Count - 1; i >= 0; i--)
                {
                    if (lights[i])
                    {
                        lights[i].enabled = bVisible;
                    }
                    else
                    {
                        lights.RemoveAt(i);
                    }
                }
            }

            if (skinnedMeshEnableDisables != null)
            {
                for (int i = skinnedMeshEnableDisables.Count - 1; i >= 0; i--)
                {
                    if (skinnedMeshEnableDisables[i])
                    {
                        skinnedMeshEnableDisables[i].enabled = bVisible;
                    }
                    else
                    {
                        skinnedMeshEnableDisables.RemoveAt(i);
                    }
                }
            }
        }
    }

    public virtual void ShowAll()
    {
        visibility = PlayerVisibility.All;
        onVisibilityUpdated?.Invoke(visibility);
    }

    public virtual void HideAll()
    {
        visibility = PlayerVisibility.None;
        onVisibilityUpdated?.Invoke(visibility);
    }

    public virtual void Show(PlayerController playerController)
    {
        PlayerVisibility playerMask = GetPlayerMask(playerController);
        visibility = visibility | playerMask;
        onVisibilityUpdated?.Invoke(visibility);
    }

    public virtual void Hide(PlayerController playerController)
    {
        PlayerVisibility playerMask = GetPlayerMask(playerController);
        // Clears only this player's bit: Player0|Player1 with player 1 hidden leaves Player0.
        visibility = visibility & ~(playerMask);
        onVisibilityUpdated?.Invoke(visibility);
    }

    public void SetGlobalVisible(bool bGlobalVisible)
    {
        this.bGlobalVisible = bGlobalVisible;
    }

    public static PlayerVisibility GetPlayerMask(PlayerController playerController)
    {
        return PlayerMasks[playerController.GetLocalPlayerid()];
    }

    public static PlayerVisibility GetPlayerMask(int localPlayerid)
    {
        return PlayerMasks[localPlayerid];
    }

    public PlayerVisibility GetVisibility()
    {
        return visibility;
    }

    public bool IsVisible(PlayerController playerController)
    {
        return bGlobalVisible && (GetVisibility() & GetPlayerMask(playerController)) != 0;
    }

    public bool IsVisibleToAController()
    {
        // True when any player's bit is set and the global switch is on.
        return bGlobalVisible && visibility != 0;
    }
}
