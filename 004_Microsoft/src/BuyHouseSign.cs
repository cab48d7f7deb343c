/*
 * Networked "for sale"/"sold" sign tied to a BuyableHouse. The server links the house through
 * InitializeHouse, enables interaction and broadcasts the house's network ID. Clients resolve that
 * ID back to a house and hand themselves to it. Before each gameplay camera culls, the sign swaps
 * renderer layers and child objects, so the house owner's camera sees the sold version and every
 * other camera sees the for-sale one. A local player entering the interaction opens the buy-house
 * UI, and leaving closes it. Buy, Sell and Cancel pass the request on to the house and then end
 * the interaction.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(ActionEnterExitInteract))]
[RequireComponent(typeof(MinimapIcon))]
public class BuyHouseSign : HawkNetworkBehaviour
{
    /// <summary>
    /// Holds the RPC id that RegisterRPCs assigns. It is only valid after registration.
    /// </summary>
    byte RPC_CLIENT_INITIALIZE_HOUSE;

    [SerializeField]
    GameObject soldGameObject;
    [SerializeField]
    GameObject forSaleGameObject;

    [SerializeField] UnityEngine.Renderer[] soldRenderers;
    [SerializeField] UnityEngine.Renderer[] forSaleRenderers;

    /// <summary>
    /// Flattened lists of the configured renderers plus all their child renderers. The aux
    /// coroutine rebuilds them, and OnCameraPreCull switches their layers.
    /// </summary>
    System.Collections.Generic.List<UnityEngine.Renderer> soldRenderersList = null;
    System.Collections.Generic.List<UnityEngine.Renderer> forSaleRenderersList = null;

    /// <summary>
    /// Layer indices shared by all signs. The first Awake that finds Layer_Visible still at zero
    /// resolves both by name.
    /// </summary>
    static int Layer_Visible;
    static int Layer_Invisible;

    ActionEnterExitInteract actionInteract;
    BuyableHouse house;
    MinimapIcon minimapIcon;

    System.Action<GameplayCamera> onCameraPreCullAction;

    UnityEngine.Events.UnityAction<string> onTextUpdated;
    UnityEngine.Coroutine updateTextCoroutine;

    protected override void Awake()
    {
        base.Awake();
        // Caches the delegate so that OnEnable and OnDisable add and remove the same instance.
        onCameraPreCullAction = OnCameraPreCull;

        minimapIcon = GetComponent<MinimapIcon>();

        if (Layer_Visible == 0)
        {
            Layer_Visible = UnityEngine.LayerMask.NameToLayer("DynamicObject");
            Layer_Invisible = UnityEngine.LayerMask.NameToLayer("Invisible");
        }
    }
    private void OnEnable()
    {
        if (UnitySingleton<GameplayCameraManager>.Instance)
        {
            // Registers a per-camera callback, so the sold/for-sale choice is made separately for
            // each gameplay camera rather than once per frame.
            UnitySingleton<GameplayCameraManager>.GetRawInstance().onCameraPreCull.AddCallback(onCameraPreCullAction);
        }
    }
    private void OnDisable()
    {
        if (UnitySingleton<GameplayCameraManager>.InstanceExists)
        {
            UnitySingleton<GameplayCameraManager>.GetRawInstance().onCameraPreCull.RemoveCallback(onCameraPreCullAction);
        }
    }
    protected override void OnValidate()
    {
        base.OnValidate();

    }
    protected override void OnDestroy()
    {
        base.OnDestroy();

        // The coroutine runs on the NetworkCoroutine host rather than on this component, so it has
        // to be stopped there explicitly or it outlives the sign.
        if (updateTextCoroutine != null && NetworkCoroutine.InstanceExists)
        {
            NetworkCoroutine.GetRawInstance().StopCoroutine(updateTextCoroutine);
            updateTextCoroutine = null;
        }
    }
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        actionInteract = GetComponent<ActionEnterExitInteract>();
        actionInteract.onDriverChanged += OnDriverChanged;

        if (networkObject.IsServer())
        {
            // The server keeps the sign non-interactive until InitializeHouse supplies a house.
            if (!house)
            {
                actionInteract.SetInteractable(false, false);
            }
        }

        soldRenderersList = new();
        forSaleRenderersList = new();

        // A single delegate instance is shared by every LocalizeStringEvent listener below.
        onTextUpdated = new(OnTextUpdated);

        // Check for unity localization
        if (forSaleRenderers != null)
        {
            foreach (UnityEngine.Renderer renderer in forSaleRenderers)
            {
                UnityEngine.Localization.Components.LocalizeStringEvent localizeString = renderer.GetComponent<UnityEngine.Localization.Components.LocalizeStringEvent>();
                if (localizeString)
                {
                    // When localized text changes, the renderers under these objects may change as
                    // well, so the renderer lists are rebuilt.
                    localizeString.OnUpdateString.AddListener(onTextUpdated);
                }
            }
        }
        if (soldRenderers != null)
        {
            foreach (UnityEngine.Renderer renderer in soldRenderers)
            {
                UnityEngine.Localization.Components.LocalizeStringEvent localizeString = renderer.GetComponent<UnityEngine.Localization.Components.LocalizeStringEvent>();
                if (localizeString)
                {
                    localizeString.OnUpdateString.AddListener(onTextUpdated);
                }
            }
        }

        // Performs the first rebuild without waiting for any localization event.
        OnTextUpdated(null);
    }

    /// <summary>
    /// Static scratch list shared by every sign to avoid allocating on each rebuild. It is cleared
    /// before each use.
    /// </summary>
    static System.Collections.Generic.List<UnityEngine.Renderer> RendererCache;
    private void OnTextUpdated(string text)
    {
        // Restarting the coroutine collapses several text updates in the same frame into one
        // rebuild on the next frame.
        if (updateTextCoroutine != null)
        {
            HawkNetworking.NetworkCoroutine.Instance.StopCoroutine(updateTextCoroutine);
            updateTextCoroutine = null;
        }
        updateTextCoroutine = HawkNetworking.NetworkCoroutine.Instance.StartCoroutine(aux());
    }

    System.Collections.IEnumerator aux()
    {
        // Waits one frame so that renderers created or changed by the text update exist before
        // collecting.
        yield return null;

        if (soldRenderersList == null)
        {
            soldRenderersList = new();
        }
        if (forSaleRenderersList == null)
        {
            forSaleRenderersList = new();
        }

        soldRenderersList.Clear();
        forSaleRenderersList.Clear();

        if (RendererCache == null)
        {
            RendererCache = new();
        }
        RendererCache.Clear();

        if (forSaleRenderers != null)
        {
            foreach (UnityEngine.Renderer renderer in forSaleRenderers)
            {
                RendererCache.Clear();
                // GetComponentsInChildren includes the renderer itself, so each configured
                // renderer ends up in its own list alongside its children.
                renderer.GetComponentsInChildren(RendererCache);

                forSaleRenderersList.AddRange(RendererCache);
            }
        }
        if (soldRenderers != null)
        {
            foreach (UnityEngine.Renderer renderer in soldRenderers)
            {
                RendererCache.Clear();
                renderer.GetComponentsInChildren(RendererCache);

                soldRenderersList.AddRange(RendererCache);
            }
        }

        updateTextCoroutine = null;
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_INITIALIZE_HOUSE = networkObject.RegisterRPC(ClientInitializeHouse);
    }
    private void OnCameraPreCull(GameplayCamera gameplayCamera)
    {
        if (forSaleRenderersList == null) { return; }
        if (soldRenderersList == null) { return; }
        // Does nothing until a house is assigned. This is a plain reference check, not Unity's
        // destroyed-object comparison.
        if ((object)house != null)
        {
            // Ownership is checked against the player that owns the camera being rendered. In
            // split-screen, one camera can therefore show "sold" while another shows "for sale" in
            // the same frame.
            if (house.IsHouseOwner(gameplayCamera.GetPlayerController()))
            {
                if (forSaleRenderers != null)
                {
                    foreach (var renderer in forSaleRenderersList)
                    {
                        renderer.gameObject.layer = Layer_Invisible;
                    }
                }
                if (soldRenderers != null)
                {
                    foreach (var renderer in soldRenderersList)
                    {
                        renderer.gameObject.layer = Layer_Visible;
                    }
                }

                soldGameObject.SetActive(true);
                forSaleGameObject.SetActive(false);
            }
            else
            {
                if (forSaleRenderers != null)
                {
                    foreach (var renderer in forSaleRenderersList)
                    {
                        renderer.gameObject.layer = Layer_Visible;
                    }
                }
                if (soldRenderers != null)
                {
                    foreach (var renderer in soldRenderersList)
                    {
                        renderer.gameObject.layer = Layer_Invisible;
                    }
                }

                soldGameObject.SetActive(false);
                forSaleGameObject.SetActive(true);
            }
        }
    }

    #region Enter
    void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // Only local players affect UI. Entering takes priority if a non-local driver replaces a
        // local one.
        if (currentDriver && currentDriver.IsLocal())
        {
            OnLocalPlayerEntered(currentDriver);
        }
        else if (previousDriver && previousDriver.IsLocal())
        {
            OnLocalPlayerExited(previousDriver);
        }
    }
    void OnLocalPlayerEntered(PlayerController playerController)
    {
        if (!playerController) { return; }

        if (playerController.IsLocal())
        {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                UIPlayerBasedGameplayCanvas playerGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();

                if (playerGameplayCanvas)
                {
                    playerGameplayCanvas.GetHouseCanvas()?.ShowBuyHouse(this);
                }
            }
        }
    }
    void OnLocalPlayerExited(PlayerController playerController)
    {
        if (!playerController) { return; }

        if (playerController.IsLocal())
        {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                UIPlayerBasedGameplayCanvas playerGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();

                if (playerGameplayCanvas)
                {
                    playerGameplayCanvas.GetHouseCanvas()?.HideBuyHouse();
                }
            }
        }
    }
    #endregion

    #region Actions
    // Buy
    public void Buy(PlayerController playerController)
    {
        if (!playerController) { return; }

        if (house)
        {
            house.Buy(playerController);
        }

        if (actionInteract)
        {
            actionInteract.RequestExit(playerController);
        }
    }

    // Sell
    public void Sell(PlayerController playerController)
    {
        if (!playerController) { return; }

        if (house)
        {
            house.Sell(playerController);
        }

        if (actionInteract)
        {
            actionInteract.RequestExit(playerController);
        }
    }

    // Cancel
    public void Cancel(PlayerController playerController)
    {
        if (!playerController) { return; }

        if (actionInteract)
        {
            actionInteract.RequestExit(playerController);
        }
    }
    #endregion

    public void InitializeHouse(BuyableHouse house)
    {
        // The field is set immediately, but networking work waits for NetworkStart if the network
        // object does not exist yet.
        this.house = house;

        if (networkObject == null)
        {
            networkStart.AddCallback
            (
                (HawkNetworkObject networkObject) =>
                {
                    InitializeHouse_Internal(house);
                }
            );
        }
        else
        {
            InitializeHouse_Internal(house);
        }
    }
    void InitializeHouse_Internal(BuyableHouse house)
    {
        // Only the server enables interaction and broadcasts. Clients learn of the house through
        // ClientInitializeHouse.
        if (networkObject.IsServer())
        {
            if (house)
            {
                if (actionInteract)
                {
                    actionInteract.SetInteractable(true, false);
                }
                if (house.networkObject != null)
                {
                    networkObject.SendRPC(RPC_CLIENT_INITIALIZE_HOUSE, true, RPCRecievers.All, house.networkObject.GetNetworkID());
                }
                else
                {
                    // The house's network ID is not known until the house's own network object
                    // starts, so sending is deferred until then. The lambda parameter is the
                    // house's object, not this sign's.
                    house.networkStart.AddCallback
                    (
                        delegate (HawkNetworkObject networkObject)
                        {
                            this.networkObject.SendRPC(RPC_CLIENT_INITIALIZE_HOUSE, true, RPCRecievers.All, networkObject.GetNetworkID());
                        }
                    );
                }
            }
        }
    }
    /// <summary>
    /// The RPC is sent to All, so the server also receives it and ignores it here.
    /// </summary>
    void ClientInitializeHouse(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer()) { return; }

        uint houseID = reader.ReadUInt32();

        // The house's network object may not have arrived on this client yet, so the coroutine
        // waits for it before assigning.
        NetworkCoroutine.Instance.StartCoroutine
        (
            NetworkCoroutine.WaitUntillNetworkObjectAvaliable<BuyableHouse>
            (
                houseID,
                delegate (BuyableHouse house)
                {
                    // Guards against the sign having been destroyed while the coroutine was
                    // waiting.
                    if (this)
                    {
                        if (house)
                        {
                            house.AssignSign(this);
                        }
                        else
                        {
                            UnityEngine.Debug.LogError("No buyable house " + gameObject.name, gameObject);
                        }
                    }
                }
            )
        );
    }

    public BuyableHouse GetBuyableHouse()
    {
        return house;
    }
    public MinimapIcon GetMinimapIcon()
    {
        return minimapIcon;
    }
    public PlayerController GetDriverController()
    {
        return actionInteract.GetDriverController();
    }
}
