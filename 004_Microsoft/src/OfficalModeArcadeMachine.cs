/*
 * Arcade machine for one official mode. When a local player enters its area, it loads a canvas
 * through addressables and shows it with this machine and the mode data; on exit it hides and
 * releases the canvas. The server can then accept a chosen map, which is turned into mode and map
 * indices and passed to the lobby. Handlers are attached in NetworkStart, so entries before
 * network start are not seen. loadedCanvasDic holds a null placeholder while loading, and
 * pendingCanvases lists loads in flight.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

[DisallowMultipleComponent]
[RequireComponent(typeof(ActionEnterExitInteract))]
public class OfficalModeArcadeMachine : HawkNetworking.HawkNetworkBehaviour
{
    [SerializeField]
    private ArcadeOfficalModeData? modeData = null;

    [SerializeField]
    private AssetReference officalModeCanvasPrefab = null;




    private ActionEnterExitInteract actionEnter = null;

    /// <summary>
    /// Contains all of the canvases loaded when a player is in the area.
    /// </summary>
    private Dictionary<PlayerController, GameObject> loadedCanvasDic = null;

    /// <summary>
    /// Contains all the player controllers that are currently pending a canvas load.
    /// </summary>
    private List<PlayerController> pendingCanvases = new List<PlayerController>();


    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        actionEnter = GetComponent<ActionEnterExitInteract>();
        actionEnter.onPlayerEntered += OnPlayerEntered;
        actionEnter.onPlayerExited += OnPlayerExited;
    }

    /// <summary>
    /// Called when a player has entered.
    /// </summary>
    /// <param name="controller"></param>
    private void OnPlayerEntered(PlayerController controller)
    {
        // Remote players are ignored; only the local player gets a canvas.
        if (!controller.IsLocal())
        {
            return;
        }

        // The dictionary is created on the first enter or exit.
        if (loadedCanvasDic == null)
        {
            loadedCanvasDic = new Dictionary<PlayerController, GameObject>();
        }

        // Only loads still in flight are filtered here; Add below throws if the controller already
        // has an entry with a loaded canvas.
        if (pendingCanvases.Contains(controller))
        {
            return;
        }

        if (officalModeCanvasPrefab != null && officalModeCanvasPrefab.RuntimeKeyIsValid())
        {
            if (controller)
            {
                PlayerBasedUI playerBasedUI = controller.GetPlayerBasedUI();
                if (playerBasedUI)
                {
                    UIPlayerBasedGameplayCanvas uiInstance = playerBasedUI.GetUIGameplayCanvas();
                    if (uiInstance)
                    {
                        pendingCanvases.Add(controller);
                        // The null placeholder marks the player as inside; exit removes it so the
                        // callback can detect a late arrival.
                        loadedCanvasDic.Add(controller, null);

                        uiInstance.CreateAddressable(officalModeCanvasPrefab, (x) =>
                        {
                            // Cleared from pending whether or not the load produced an element.
                            pendingCanvases.Remove(controller);

                            if (x)
                            {
                                // A missing key means the player left during the load, so the
                                // canvas is released instead of shown.
                                if (!loadedCanvasDic.ContainsKey(controller))
                                {
                                    //Remove it after
                                    AddressablesHelper.DestroyRelease(x.gameObject);
                                    return;
                                }

                                loadedCanvasDic[controller] = x.gameObject;

                                UIPlayerBasedOfficalModeArcadeMachineCanvas officalModeCanvas = x as UIPlayerBasedOfficalModeArcadeMachineCanvas;
                                if (officalModeCanvas)
                                {
                                    // The canvas receives this machine and the mode data to
                                    // display.
                                    officalModeCanvas.Show(this, modeData);
                                }
                            }
                        });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Called when a player has exited.
    /// </summary>
    /// <param name="controller"></param>
    private void OnPlayerExited(PlayerController controller)
    {
        if (!controller.IsLocal())
        {
            return;
        }

        if (loadedCanvasDic == null)
        {
            loadedCanvasDic = new Dictionary<PlayerController, GameObject>();
        }

        // A null placeholder from a load in flight is also removed, which makes that load release
        // its canvas when it arrives.
        if (loadedCanvasDic.TryGetValue(controller, out GameObject gameObject))
        {
            if (gameObject)
            {
                UIPlayerBasedOfficalModeArcadeMachineCanvas officalModeCanvas = gameObject.GetComponent<UIPlayerBasedOfficalModeArcadeMachineCanvas>();
                if (officalModeCanvas)
                {
                    officalModeCanvas.Hide();
                }

                pendingCanvases.Remove(controller);
                AddressablesHelper.DestroyRelease(gameObject);
            }

            loadedCanvasDic.Remove(controller);
        }
    }

    /// <summary>
    /// Called by the controller authority to request to be removed from the playercontroller becoming its authority.
    /// </summary>
    /// <param name="controller">PlayerController to remove the authority off</param>
    public void RequestExit(PlayerController controller)
    {
        if (actionEnter)
        {
            actionEnter.RequestExit(controller);
        }
    }

    public void ServerAccept(ArcadeOfficalModeSceneData sceneData)
    {
        if (IsServer())
        {
            // Deferred until persistent content has loaded, because the global mode list comes
            // from there.
            UnitySingleton<PersistentContentManager>.Instance.AwaitLoad(() =>
            {
                AllArcadeOfficalModesData allArcadeOfficalModesData = UnitySingleton<PersistentContentManager>.Instance.GetAllArcadeOfficalModesData();
                if (allArcadeOfficalModesData)
                {
                    // A mode missing from the global list gives -1, as does a map missing from the
                    // mode, and these values are passed on as they are.
                    int modeDataIndex = allArcadeOfficalModesData.GetIndexOfArcadeMode(modeData);
                    int mapDataIndex = modeData.GetIndexOfMap(sceneData);

                    // The lobby receives indices rather than assets, which GetArcadeModeAtIndex
                    // and GetMap can turn back into data.
                    UnitySingleton<ArcadeInstance>.Instance.GetLobbyInstance().ServerSetArcadeMode(ArcadeMode.Lobby, null, modeDataIndex, mapDataIndex);
                }
            });
        }
    }
}
