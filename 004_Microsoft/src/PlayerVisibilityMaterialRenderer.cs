/*
 * Adds a per-player material to per-player visibility, with one slot per Rewired player indexed by
 * local player id. Show with a material fills that player's slot, while plain Show, Hide and
 * HideAll reset slots to the first child renderer's starting material. Before each gameplay camera
 * culls, the shared renderers get the slot for that camera's player, so each split view can show a
 * different look.
 */
using UnityEngine;

public class PlayerVisibilityMaterialRenderer : PlayerVisibilityRenderer
{
    [SerializeField] private Renderer[] extraRenderers = default;


    private Material defaultMaterial;
    private Material[] playerMaterials;
    private Renderer mainRenderer;

    protected override void Awake()
    {
        base.Awake();

        Setup();
    }

    /// <summary>
    /// Runs lazily and once, because Show or Hide may come before Awake; with four Rewired players
    /// the array has slots 0 to 3, all holding the starting material.
    /// </summary>
    private void Setup()
    {
        if (playerMaterials != null)
        {
            return;
        }

        playerMaterials = new Material[Rewired.ReInput.players.playerCount];
        mainRenderer = GetComponentInChildren<Renderer>();
        if (mainRenderer)
        {
            defaultMaterial = mainRenderer.sharedMaterial;
        }
        for (int i = 0; i < playerMaterials.Length; i++)
        {
            playerMaterials[i] = defaultMaterial;
        }
    }

    public virtual void Show(Material material, PlayerController playerController)
    {
        // Calls the base class Show directly, so subclass overrides of Show(PlayerController) do
        // not run for this overload.
        base.Show(playerController);

        Setup();
        int id = playerController.GetLocalPlayerid();
        playerMaterials[id] = material;
    }

    public override void Show(PlayerController playerController)
    {
        base.Show(playerController);

        Setup();
        int id = playerController.GetLocalPlayerid();
        playerMaterials[id] = defaultMaterial;
    }

    public override void Hide(PlayerController playerController)
    {
        base.Hide(playerController);

        Setup();
        int id = playerController.GetLocalPlayerid();
        playerMaterials[id] = defaultMaterial;
    }

    public override void HideAll()
    {
        base.HideAll();

        Setup();
        for (int i = 0; i < playerMaterials.Length; i++)
        {
            playerMaterials[i] = defaultMaterial;
        }
    }

    protected override void OnCameraPreCull(GameplayCamera camera)
    {
        base.OnCameraPreCull(camera);

        PlayerController playerController = camera.GetPlayerController();
        if (playerController)
        {
            int id = playerController.GetLocalPlayerid();
            if(mainRenderer)
            {
                // Reassigned per camera because every camera draws the same renderers; a local id
                // of 2 picks playerMaterials[2].
                mainRenderer.sharedMaterial = playerMaterials[id];
            }
            if (extraRenderers != null)
            {
                foreach (Renderer extraRenderer in extraRenderers)
                {
                    extraRenderer.sharedMaterial = playerMaterials[id];
                }
            }
        }
    }
}
