/*
 * Captures a portrait of the owning player character into a private 256x256 render texture that
 * other code reads through GetRenderTexture. The camera is disabled and draws only when
 * RenderNextFrame calls Render. That happens once at Start and again one second after each clothes
 * change. For that render the day/night lights are switched off and this component's own lights
 * on, then swapped back. The camera-wide pre-cull and post-render callbacks act only for this
 * camera: they move every player except the owner to a hidden layer, then return each player to
 * its own object layer.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Camera))]
public class PlayerRenderTextureCamera : MonoBehaviour
{
    /// <summary>
    /// Lights used only for the portrait; they stay off except during the manual render in
    /// RenderNextFrame.
    /// </summary>
    [SerializeField] private Light[] lights = default;
    private PlayerCharacter playerCharacter;
    private new Camera camera;
    private RenderTexture renderTexture;
    /// <summary>
    /// Layer indices from NameToLayer, kept in LayerMask fields and passed to SetLayer; they are
    /// only looked up when a parent PlayerCharacter exists, otherwise both stay 0.
    /// </summary>
    private LayerMask invisibleMask;
    private LayerMask visibleMask;

    /// <summary>
    /// Reflection handle to the private static backing field of Canvas.willRenderCanvases, used to
    /// detach its handlers around the manual render.
    /// </summary>
    private FieldInfo canvasHackField;
    private object canvasHackObject;

    private void Awake()
    {
        renderTexture = new RenderTexture(256, 256, 10, RenderTextureFormat.ARGB32);
        renderTexture.antiAliasing = 8;
        renderTexture.name = "PlayerRenderCamera";
        camera = GetComponent<Camera>();
        camera.targetTexture = renderTexture;
        // Disabled so Unity never renders it on its own; the texture changes only through the
        // explicit Render call.
        camera.enabled = false;
        playerCharacter = GetComponentInParent<PlayerCharacter>();
        canvasHackField = typeof(Canvas).GetField("willRenderCanvases", BindingFlags.NonPublic | BindingFlags.Static);
        if (playerCharacter)
        {
            invisibleMask = LayerMask.NameToLayer("Invisible");
            visibleMask = LayerMask.NameToLayer("Visible");
        }

        if (lights != null)
        {
            for (int i = 0; i < lights.Length; i++)
            {
                lights[i].enabled = false;
            }
        }
    }

    private void Start()
    {
        if (playerCharacter)
        {
            CharacterCustomize characterCustomize = playerCharacter.GetComponent<CharacterCustomize>();
            if (characterCustomize)
            {
                // The immediate call draws the first portrait without waiting for a clothes
                // change.
                characterCustomize.onClothesChanged += OnClothesChanged;
                OnClothesChanged(characterCustomize);
            }
        }
    }

    private void OnClothesChanged(CharacterCustomize characterCustomize)
    {
        // Unity cannot start a coroutine on an inactive object, so changes that arrive while
        // inactive are dropped and trigger no redraw.
        if (gameObject.activeInHierarchy)
        {
            StartCoroutine(RenderNextFrame(characterCustomize));
        }
    }

    private void OnDestroy()
    {
        if (renderTexture)
        {
            renderTexture.Release();
        }
    }

    private IEnumerator RenderNextFrame(CharacterCustomize characterCustomize)
    {
        // The delay is one second, not one frame.
        yield return new WaitForSeconds(1.0f);

        if (camera)
        {
            DayNightCycle dayNightCycle = DayNightCycle.Instance;
            if (dayNightCycle)
            {
                // Scene lighting is turned off so the portrait is lit only by this component's
                // lights; it is turned back on after the render.
                dayNightCycle.SetLightsEnabled(false);
            }

            if (lights != null)
            {
                for (int i = 0; i < lights.Length; i++)
                {
                    lights[i].enabled = true;
                }
            }
            // Face expression and render cut-off are set to index 0 and 0.0 before the capture and
            // are not restored here.
            CharacterFace face = characterCustomize.GetComponent<CharacterFace>();
            if (face)
            {
                face.SetExpressionIndex(0);
            }
            characterCustomize.SetCurrentRenderCutOff(0.0f);
            //render.

            canvasHackObject = canvasHackField.GetValue(null);
            // Saves the event's current handler list, clears it for the render and puts the same
            // list back afterwards, so no handler attached to that event can be invoked while this
            // camera renders; the restore has to follow Render or canvases keep no handlers.
            canvasHackField.SetValue(null, null);
            camera.Render();
            canvasHackField.SetValue(null, canvasHackObject);

            if (dayNightCycle)
            {
                dayNightCycle.SetLightsEnabled(true);
            }

            if (lights != null)
            {
                for (int i = 0; i < lights.Length; i++)
                {
                    lights[i].enabled = false;
                }
            }
        }
    }

    private void OnEnable()
    {
        // These static callbacks fire for every camera in the scene, which is why both handlers
        // filter on this camera.
        Camera.onPreCull += OnCameraPreCull;
        Camera.onPostRender += OnCameraPostRender;
    }

    private void OnDisable()
    {
        Camera.onPreCull -= OnCameraPreCull;
        Camera.onPostRender -= OnCameraPostRender;
    }

    readonly List<object> handles = new();
    private void OnCameraPreCull(Camera cam)
    {
        // Ignores other cameras and also returns once this camera has been destroyed.
        if (cam != camera || !camera)
        {
            return;
        }

        //hide all other players...
        List<PlayerCharacter> players = UnitySingleton<GameInstance>.Instance.GetPlayerCharacters();
        // Every player is hidden first, so the ShowPlayer call that follows puts the owner back on
        // the visible layer even though it is in this list.
        for (int i = 0; i < players.Count; i++)
        {
            HidePlayer(players[i]);
        }
        ShowPlayer(playerCharacter);
    }

    private void OnCameraPostRender(Camera cam)
    {
        if (cam != camera || !camera)
        {
            return;
        }

        //default all other players
        List<PlayerCharacter> players = UnitySingleton<GameInstance>.Instance.GetPlayerCharacters();
        for (int i = 0; i < players.Count; i++)
        {
            // Returns each player's customised meshes to the layer of its own game object, undoing
            // both the hide and the show from pre-cull.
            DefaultPlayer(players[i]);
        }
    }

    private void ShowPlayer(PlayerCharacter playerCharacter)
    {
        if (playerCharacter)
        {
            CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
            if (characterCustomize)
            {
                characterCustomize.SetLayer(visibleMask);
            }
        }
    }

    private void HidePlayer(PlayerCharacter playerCharacter)
    {
        if (playerCharacter)
        {
            CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
            if (characterCustomize)
            {
                characterCustomize.SetLayer(invisibleMask);
            }
        }

    }

    private void DefaultPlayer(PlayerCharacter playerCharacter)
    {
        if (playerCharacter)
        {
            CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
            if (characterCustomize)
            {
                characterCustomize.SetLayer(playerCharacter.gameObject.layer);
            }
        }
    }

    /// <summary>
    /// Keeps distinct handles: a repeated Show adds nothing, and Hide removes the single entry.
    /// </summary>
    public void Show(object handle)
    {
        if (handles.Contains(handle))
        {
            return;
        }
        handles.Add(handle);
    }

    public void Hide(object handle)
    {
        handles.Remove(handle);
    }

    public RenderTexture GetRenderTexture()
    {
        return renderTexture;
    }
}
