/*
 * Runs the full-screen map for one player. Show asks the WobblyMap singleton for a per-player
 * MapCamera, draws its render texture into mapImage, hides the minimap, focuses on the player and
 * turns gameplay input off. Hide destroys that camera and undoes those steps. While the map is
 * open, Update reads input each frame. It handles to-do list toggling and closing, an animated pan
 * started by AnimateMove, or normal pan, zoom, waypoint placing and icon hover info. Lock handles
 * held in lockHandles block both Show and Hide until every handle is released.
 */
using System.Collections.Generic;
using FMODUnity;
using Rewired;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

public class UIPlayerBasedMapCanvas : UIPlayerBasedCanvas
{
    /// <summary>
    /// Scales mouse-drag panning, and is also passed as the second argument to every
    /// GetAxisRelative call below.
    /// </summary>
    private const float DragSensitivity = 50.0f;
    private const float MoveSensitivity = 7.0f;
    private const float ZoomSensitivity = 20.0f;
    /// <summary>
    /// Used as the Lerp factor per second in UpdateAnimateMove, so each frame moves the camera a
    /// fraction of the remaining distance.
    /// </summary>
    private const float AnimateMoveSpeed = 5.0f;


    [SerializeField] private RectTransform cursorTransform;
    [SerializeField] private RectTransform mapTransform;
    [SerializeField] private RawImage mapImage;
    [SerializeField] private UIPlayerBasedMapMinimapIconInfo iconInfo;
    [SerializeField] private Image closeMapControlIcon;
    [SerializeField] private Image waypointControlIcon;
    [SerializeField] private GameObject waypointControlIconGameObject;
    [SerializeField, EventRef] private string placeWaypointSound = "event:/UI/UI_PlaceWaypoint";
    [SerializeField, EventRef] private string removeWaypointSound = "event:/UI/UI_RemoveWaypoint";
    [SerializeField, EventRef] private string openMapSound = "event:/UI/UI_MiniMap_Open";
    [SerializeField, EventRef] private string closeMapSound = "event:/UI/UI_MiniMap_Close";
    [SerializeField] private UIPlayerBasedToDoList toDoList;
    [SerializeField] private RectTransform rebuildRectInputLayout;
    [SerializeField] private LocalizeStringEvent[] localizeStringEvents;

    /// <summary>
    /// Any object counts as a handle. Show and Hide return early while the list is non-empty.
    /// List.Add keeps duplicates, so a handle added twice needs two UnlockMap calls.
    /// </summary>
    private List<object> lockHandles = new List<object>();
    private static string Rewired_CancelActionName = "UICancel";
    private static string Rewired_MapActionName = "Map";
    private MapCamera mapCamera = null;
    private UIElement previousShowing;
    private Vector3 defaultPosition;
    /// <summary>
    /// Flattened position of the icon last checked while hovering. UpdateMapInput uses it to close
    /// the info panel when the hovered icon has moved too far.
    /// </summary>
    private Vector3 previousSelectedWorldPos;
    /// <summary>
    /// While true, Update runs UpdateAnimateMove instead of reading pan, zoom and waypoint input.
    /// </summary>
    private bool bAnimateMove = false;
    private Vector2 animateMoveDestination;

    protected override void Awake()
    {
        base.Awake();
        if (cursorTransform)
        {
            // Remembered so each Show can put the gamepad cursor back at this spot.
            defaultPosition = cursorTransform.localPosition;
        }

        if (localizeStringEvents != null)
        {
            foreach (var e in localizeStringEvents)
            {
                if (e)
                {
                    // Localized text can change size after a locale change, so the input-hint
                    // layout is rebuilt whenever any of these strings updates.
                    e.OnUpdateString.AddListener(OnLocalizeStringUpdated);
                }
            }
        }
    }

    private void OnLocalizeStringUpdated(string text)
    {
        if (rebuildRectInputLayout)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(rebuildRectInputLayout);
        }
    }

    public void ShowMap(object handle)
    {
        // Show runs before LockMap because the lock makes Show return early.
        Show();
        LockMap(handle);
    }

    public void HideMap(object handle)
    {
        // The handle is released first; otherwise Hide would still see it and do nothing. If other
        // handles remain, Hide still does nothing.
        UnlockMap(handle);
        Hide();
    }

    public override void AssignPlayerController(PlayerController playerController)
    {
        base.AssignPlayerController(playerController);

        // Sets cursor visibility and glyphs for the current device as soon as a player is
        // assigned, before the map is ever shown.
        var controllerType = GetActiveControllerType();
        ControllerChanged(controllerType);
    }

    public override void Show()
    {
        if (lockHandles.Count > 0)
            return;
        if (IsShowing())
            return;
        // A leftover map camera is treated as the map being open, so no second camera is created.
        if (mapCamera)
            return;
        // Leaves free camera mode through the same path as the player's free-camera select button
        // before the map takes over.
        if (playerController && playerController.IsInFreeCam())
            playerController.ClientFreeCameraSelectPressed();

        if (UnitySingleton<WobblyMap>.Instance)
            mapCamera = UnitySingleton<WobblyMap>.Instance.CreateMapCamera(playerController);
        // Without a map camera there is nothing to render, so the canvas stays hidden.
        if (!mapCamera)
            return;

        if (mapImage)
            mapImage.texture = mapCamera.GetRenderTexture();

        if (!string.IsNullOrEmpty(openMapSound))
            RuntimeManager.PlayOneShot(openMapSound);

        //Hide the MiniMap
        if (playerController)
        {
            MinimapCamera minimapCamera = playerController.GetMinimapCamera();
            if (minimapCamera)
                minimapCamera.gameObject.SetActive(false);

            Transform playerTransform = playerController.GetPlayerTransform();
            if (playerTransform)
            {
                var position = playerTransform.transform.position;
                // The map is addressed in world x/z, so the player's height is dropped.
                Vector2 focusPoint = new Vector2(position.x, position.z);
                if (mapCamera)
                    mapCamera.Focus(focusPoint, true);
            }
        }

        if (toDoList)
            toDoList.gameObject.SetActive(UnitySingleton<WorldMissionManager>.Instance.GetAllMissions().Count > 0);
        if(mapCamera)
            mapCamera.SetPlayerController(playerController);

        //Default Position
        if(cursorTransform)
            cursorTransform.localPosition = defaultPosition;

        if (previousShowing)
        {
            previousShowing.Hide();
        }

        if (iconInfo)
        {
            iconInfo.Close();
        }

        base.Show();

        if (rebuildRectInputLayout)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(rebuildRectInputLayout);
        }

        // Gameplay input is turned off and the cursor shown only after base.Show, so the map takes
        // the input from here on.
        SetGameplayInputEnabled(false);
        SetCursorVisible(true);
        var controllerType = GetActiveControllerType();
        ControllerChanged(controllerType);
    }

    public override void Hide()
    {
        if (lockHandles.Count > 0)
            return;
        if (!IsShowing())
            return;
        if (!mapCamera)
            return;

        MinimapCamera minimapCamera;

        // Destroy the currently allocated map camera
        Destroy(mapCamera.gameObject);

        // Destroy the todolist
        if (toDoList)
            toDoList.HideTodoList(true);

        if (playerController)
        {
            minimapCamera = playerController.GetMinimapCamera();
            if(minimapCamera)
                minimapCamera.gameObject.SetActive(true);
        }

        if (!string.IsNullOrEmpty(closeMapSound))
            RuntimeManager.PlayOneShot(closeMapSound);

        base.Hide();

        SetGameplayInputEnabled(true);
        SetCursorVisible(false);

        // Show the previous UI if needed
        if (previousShowing)
        {
            // The previously showing UI is restored only after gameplay input and cursor state are
            // reset, then forgotten so a later Hide does not show it again.
            previousShowing.Show();
            previousShowing = null;
        }
    }

    protected override void OnLastActiveControllerChanged(ControllerType controllerType, Controller controller)
    {
        base.OnLastActiveControllerChanged(controllerType, controller);
        ControllerChanged(controllerType);
    }

    private void ControllerChanged(ControllerType controllerType)
    {
        if (cursorTransform)
        {
            // The virtual cursor is only needed for devices other than mouse and keyboard; mouse
            // users point with the real pointer.
            cursorTransform.gameObject.SetActive(controllerType != ControllerType.Mouse && controllerType != ControllerType.Keyboard);
        }

        if (closeMapControlIcon)
        {
            closeMapControlIcon.sprite = InputGlyphs.GetGlyph(GetRewiredPlayer(),Rewired_MapActionName);
        }

        if (waypointControlIcon)
        {
            waypointControlIcon.sprite = InputGlyphs.GetGlyph(GetRewiredPlayer(),"UIWaypoint");
        }
    }

    public void LockMap(object handle)
    {
        lockHandles.Add(handle);
    }

    public void UnlockMap(object handle)
    {
        lockHandles.Remove(handle);
    }

    public void AnimateMove(Vector3 worldPos)
    {
        bAnimateMove = true;
        //Let's now determine where the destination is.
        animateMoveDestination = new Vector2(worldPos.x, worldPos.z);
    }

    private void Update()
    {
        // Does nothing until a player is assigned and the map is open, since mapCamera only exists
        // between Show and Hide.
        if (playerController == null || cursorTransform == null || mapCamera == null)
            return;

        var playerControllerInputManager = playerController.GetPlayerControllerInputManager();
        if (!playerControllerInputManager || !playerControllerInputManager.IsUIInputEnabled())
            return;

        var player = playerControllerInputManager.GetRewiredPlayer();
        if (player == null)
            return;

        var controller = player.controllers.GetLastActiveController();
        if (controller == null)
            return;

        if (toDoList)
        {
            //Hide or Show waypoint control icon
            if (waypointControlIconGameObject)
            {
                // The waypoint hint is shown only when the to-do list object is active.
                waypointControlIconGameObject.gameObject.SetActive(toDoList.gameObject.activeInHierarchy);
            }

            //Check to see if we should close or try to please close the to do list
            if (player.GetButtonDown(Rewired_CancelActionName))
            {
                // Cancel closes the to-do list first if it is open. Only when it is already closed
                // does Cancel close the map.
                if (toDoList.IsTodoListShowing())
                {
                    toDoList.HideTodoList(false);
                    return;
                }

                Hide();
            }

            ControllerType activeControllerType = GetActiveControllerType();
            // For mouse and keyboard the Map button closes the map here and stops this frame. For
            // other devices the same button is handled in UpdateMapInput.
            if (activeControllerType == ControllerType.Mouse || activeControllerType == ControllerType.Keyboard)
            {
                if (player.GetButtonDown(Rewired_MapActionName))
                {
                    Hide();
                    return;
                }
            }

            if (player.GetButtonDown("UITodoList") && toDoList.gameObject.activeInHierarchy)
            {
                toDoList.ToggleTodoList();
            }

            // While the to-do list is open it takes the input, so the map does not pan, zoom or
            // place waypoints.
            if (toDoList.IsTodoListShowing())
                return;
        }

        if (bAnimateMove)
        {
            UpdateAnimateMove();
            return;
        }

        UpdateMapInput(player, controller);
    }

    private void UpdateAnimateMove()
    {
        //Firstly Map Magnitude needs to determine how far away we are.
        var mapPosition = mapCamera.transform.position;
        var currentPosition = new Vector2(mapPosition.x, mapPosition.z);
        // The gap is measured before this frame's step. For example, with a gap of (0.05, 0.05),
        // sqrMagnitude is 0.005, so the flag clears. The camera still gets this frame's lerped
        // point.
        var difference = animateMoveDestination - currentPosition;

        //Let's determine where we should go.
        Vector2 lerpedPosition = Vector2.Lerp(currentPosition, animateMoveDestination, Time.deltaTime * AnimateMoveSpeed);

        //We need to just snap the animation when we are close enough.
        if (difference.sqrMagnitude <= 0.01f)
        {
            bAnimateMove = false;
        }
        
        mapCamera.Focus(lerpedPosition, false);
        
        // Any open info panel is closed during the pan, since the hovered icon no longer matches
        // the moving view.
        if (iconInfo && iconInfo.IsOpen())
        {
            iconInfo.Close();
        }
    }

    private void UpdateMapInput(Player player, Controller controller)
    {
        bool bMoveCamera = false;
        bool bUseRawInput = false;
        if (player.GetButtonDown(Rewired_MapActionName))
        {
            Hide();
        }

        Vector3 mousePos = Input.mousePosition;
        Vector2 inputPoint = cursorTransform.localPosition;

        // A mouse in single-screen play points with the real pointer and drags with the right
        // button. Other devices, and split-screen players, use the virtual cursor position.
        if (controller.type == ControllerType.Mouse && !playerController.IsSplitscreenPlayer())
        {
            bMoveCamera = Input.GetMouseButton(1);
            bUseRawInput = true;
            inputPoint = mousePos;
        }

        if (bMoveCamera)
        {
            var mouse = player.controllers.Mouse;
            if (mouse != null)
            {
                // The mouse delta is negated so the map follows the drag direction.
                var delta = -mouse.screenPositionDelta;
                mapCamera.MoveDelta(delta * (Time.deltaTime * DragSensitivity));
            }
        }
        else
        {
            // Stick or key axes pan the map whenever the right mouse drag is not active, including
            // for a mouse without the button held.
            var inputDelta = new Vector2(player.GetAxisRelative("Horizontal", DragSensitivity), player.GetAxisRelative("Vertical", DragSensitivity));
            mapCamera.MoveDelta(inputDelta * MoveSensitivity);
        }

        var wheelAxis = player.GetAxisRelative("UIMapZoom", DragSensitivity);
        mapCamera.ZoomDelta(wheelAxis * ZoomSensitivity);

        Vector3 worldPos;
        // Hover and waypoint logic only run when the pointer or cursor maps to a world point on
        // the map texture.
        if (GetWorldPosition(inputPoint, bUseRawInput, out worldPos, out var localPoint))
        {
            //Waypoint
            if (player.GetButtonDown("UIWaypoint"))
            {
                PlayerControllerWaypoint waypoint = playerController.GetPlayerControllerWaypoint();
                if (waypoint)
                {
                    // The waypoint button toggles: it removes an existing waypoint wherever the
                    // pointer is, or places a new one at the pointed world position.
                    if (waypoint.IsWaypointCreated())
                    {
                        waypoint.ClientHideWaypoint();
                        RuntimeManager.PlayOneShot(removeWaypointSound);
                    }
                    else
                    {
                        waypoint.ClientShowWaypoint(worldPos);
                        RuntimeManager.PlayOneShot(placeWaypointSound);
                    }
                }
            }

            //MinimapIconInfo
            if (iconInfo)
            {
                if (UnitySingleton<MinimapIconRenderer>.Instance.GetClosestMinimapIcon(new Vector2(worldPos.x, worldPos.z), out var minimapIcon, out var distance, ClosestMinimapCondition))
                {
                    // The hover radius grows with icon scale: an icon scale of 2 gives a radius of
                    // ten times MinimapIconRenderer.ICON_SIZE.
                    float factor = minimapIcon.GetIconScale() * MinimapIconRenderer.ICON_SIZE * 5.0f;
                    if (distance <= factor)
                    {
                        // While the panel is animating, hover changes are ignored, so an open or
                        // close always finishes first.
                        if (!iconInfo.IsAnimating())
                        {
                            Vector3 position = minimapIcon.GetIconPosition();
                            position.y = 0.0f;

                            if (iconInfo.IsOpen())
                            {
                                var selectedMinimapIcon = iconInfo.GetSelectedMinimapIcon();
                                bool isDifferent = selectedMinimapIcon != minimapIcon;
                                bool isCloseEnough = Vector3.Distance(position, previousSelectedWorldPos) < (factor * 3.0f);
                                // Closes when another icon is now closest, or when the same icon
                                // has moved at least three radii from where it was last seen. Open
                                // refuses while an icon is still selected, so a new icon opens
                                // only after the close animation ends.
                                if(isDifferent || !isCloseEnough)
                                    iconInfo.Close();
                            }
                            else
                            {
                                iconInfo.Open(minimapIcon, playerController);
                            }

                            previousSelectedWorldPos = position;
                        }
                    }
                    else
                    {
                        iconInfo.Close();
                    }
                }
                else
                {
                    iconInfo.Close();
                }

                // The panel is moved to its icon every frame so it stays attached while the map
                // pans or zooms.
                var iconInfoMinimapIcon = iconInfo.GetSelectedMinimapIcon();
                if (iconInfoMinimapIcon)
                {
                    Vector2 localPos = GetLocalFromWorld(iconInfoMinimapIcon.GetIconPosition());
                    iconInfo.transform.localPosition = localPos;
                }
            }
        }
    }

    private bool ClosestMinimapCondition(MinimapIcon minimapIcon)
    {
        // Only icons with info data, that are visible to this player and whose category is shown
        // for this player, can be hovered.
        return minimapIcon.GetInfoData() != null && minimapIcon.IsVisible(playerController) &&
               UnitySingleton<MinimapIconRenderer>.Instance.IsShowingCategory(playerController, minimapIcon.GetMinimapCategory());
    }

    /// <summary>
    /// Turns a world point into a position relative to the centre of the map texture, the reverse
    /// of the cursor path in GetWorldPosition. It returns the origin when the player has no
    /// gameplay camera.
    /// </summary>
    private Vector3 GetLocalFromWorld(Vector3 point)
    {
        GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
        if (!gameplayCamera)
        {
            return Vector3.zero;
        }
        
        var screenPos = mapCamera.WorldToScreen(point);
        screenPos.x -= mapImage.texture.width * 0.5f;
        screenPos.y -= mapImage.texture.height * 0.5f;
        return screenPos;
    }

    /// <summary>
    /// Turns a canvas point into a pixel on the map render texture, then into a world point through
    /// the map camera. It returns false, with zeroed outputs, when there is no gameplay camera, the
    /// point falls outside the canvas, or there is no map texture.
    /// </summary>
    private bool GetWorldPosition(Vector3 point, bool bUseMouse, out Vector3 worldPos, out Vector2 localPoint)
    {
        GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
        worldPos = Vector3.zero;
        localPoint = Vector2.zero;

        if (!gameplayCamera)
        {
            return false;
        }

        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(gameplayCamera.GetCanvasRectTransform(), point,
                gameplayCamera.GetCamera(), out localPoint))
        {
            if (mapImage && mapImage.texture)
            {
                // Mouse path: the point is normalized within the map rect and scaled to texture
                // pixels.
                var normalized = Rect.PointToNormalized(mapTransform.rect, localPoint);
                if (bUseMouse)
                {
                    normalized.x *= mapImage.texture.width;
                    normalized.y *= mapImage.texture.height;
                }
                else
                {
                    // Cursor path: the cursor's local position is an offset from the centre, so
                    // half the texture size is added. A 1024×512 texture with the cursor at (0,0)
                    // gives pixel (512,256).
                    normalized.x = point.x + mapImage.texture.width * 0.5f;
                    normalized.y = point.y + mapImage.texture.height * 0.5f;
                }

                var pos = mapCamera.ScreenToWorld(normalized);
                worldPos = pos;

                return true;
            }
        }

        return false;
    }
}
