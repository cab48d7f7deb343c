/*
 * Renders a pseudo-3D road into a 128×128 texture shown on a RawImage, repainting it every frame.
 * Update first reads the player's vertical axis to advance a distance along the track, then finds
 * which track node that distance falls in and eases the road's bend toward that node's curve. It
 * then paints the lower rows as grass, edge stripes and road, and fills the rows above the horizon
 * from the skybox texture. Pixels are written straight into the texture's raw data and uploaded at
 * the end of the frame.
 */
using Unity.Collections;
using UnityEngine;
using UnityEngine.UI;

[System.Serializable]
struct SuperShoppingGameTrackNode
{
    public float distance;
    [Range(-1f,1f)] public float curve;
}
public class ArcadeMachineSuperShoppingGame : MonoBehaviour
{
    [SerializeField] ArcadeMachineGame machineGame;
    [SerializeField] RawImage gameImage;

    [SerializeField] Texture playerRawTexture;
    [SerializeField] Texture2D skyboxRawTexture;

    [Header("GFX Settings")]
    [SerializeField] Color32 roadColor;
    [SerializeField] Color32 grassColor;
    [SerializeField] Color32 grassColor2;
    [SerializeField] Color32 clipColor;
    [SerializeField] Color32 clipColor2;

    [Header("Track")]
    [SerializeField] SuperShoppingGameTrackNode[] trackNodes;

    Texture2D displayTexture;
    Texture2D playerTexture;

    NativeArray<Color32> displayPixels;
    NativeArray<Color32> skyboxPixels;

    float currentDistance;
    int trackSectionIndex;
    float currentCurve;
    bool bMovedThisFrame;
    float totalTrackDistance;

    void Awake()
    {
        // Alpha is forced to 255 so colors picked with zero alpha still draw opaque.
        roadColor.a = grassColor.a = grassColor2.a = clipColor.a = clipColor2.a = 255;

        displayTexture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        displayTexture.filterMode = FilterMode.Point;
        // This is a view into the texture's own memory (128×128 = 16384 entries), so writes land
        // in the texture and only need Apply to upload.
        displayPixels = displayTexture.GetRawTextureData<Color32>();
        playerTexture = new Texture2D(50, 50);

        if (gameImage)
        {
            gameImage.texture = displayTexture;
        }

        if (skyboxRawTexture)
        {
            skyboxPixels = skyboxRawTexture.GetRawTextureData<Color32>();
        }
    }

    void UpdateInput()
    {
        var player = machineGame.GetPlayer();
        if (player == null) return;

        float axis = player.GetAxis("Vertical");
        if(Mathf.Abs(axis) > 0f)
        {
            bMovedThisFrame = true;

            // Full deflection moves 100 distance units per second, and a negative axis drives
            // backwards.
            currentDistance += axis * Time.deltaTime * 100f;
        }
        else
        {
            bMovedThisFrame = false;
        }
    }

    void UpdateTrack()
    {
        // The scan stops one past the node whose span contains currentDistance, so callers read
        // node index-1; with distances 10 and 20 and a distance of 15, it stops at 2 and node 1 is
        // used.
        trackSectionIndex = 0;

        float dist = 0f;
        while(trackSectionIndex < trackNodes.Length && dist <= currentDistance)
        {
            dist += trackNodes[trackSectionIndex].distance;
            trackSectionIndex++;
        }
        // Reaching or passing the summed length wraps back to the start; a negative distance skips
        // the loop and leaves index 0.
        if(dist <= currentDistance && trackSectionIndex == trackNodes.Length)
        {
            currentDistance = 0f;
            trackSectionIndex = 1;
        }
    }

    private void Update()
    {
        UpdateInput();
        UpdateTrack();

        int width = displayTexture.width;
        int height = displayTexture.height;

        // For a height of 128 this gives 85, so rows 0–84 hold the road and rows 85–127 the sky.
        int horizon = (int)(displayTexture.height / 1.5f);

        int i = 0;
        if (bMovedThisFrame)
        {
            // The bend closes a deltaTime-sized fraction of the gap to the node's curve each
            // frame, and only while the player is moving.
            float curveTarget = (trackNodes[Mathf.Max(trackSectionIndex - 1, 0)].curve - currentCurve) * Time.deltaTime;
            currentCurve += curveTarget;
        }
        for (int y = 0; y < horizon; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // graphCenter is 1 at row 0 and falls toward 0 at the horizon, so the road narrows
                // and the bend grows with its cube up the screen.
                float graphCenter = 1f - ((float)y / horizon);

                float p = 0.5f + currentCurve * Mathf.Pow(1f - graphCenter, 3);

                float roadWidth = 0.1f + (graphCenter) * 0.8f;
                float clipWidth = roadWidth * 0.15f;
                roadWidth *= 0.5f;
                
                // At row 0 the half-width is 0.45 and the edge stripe 0.135, so span is about -10
                // and no grass shows there.
                int span = (int)((p - roadWidth - clipWidth) * width);
                int roadRender1 = (int)((p - roadWidth) * width);
                int roadRender2 = (int)((p + roadWidth) * width);
                int span2 = (int)((p + roadWidth + clipWidth) * width);

                // Adding distance to the phase scrolls the bands as the player drives, and the
                // cubed term packs them closer near the horizon; edge stripes repeat three times
                // as often as grass.
                Color32 grass = Mathf.Sin(20f * Mathf.Pow(1f - graphCenter, 3) + (currentDistance * 0.1f)) > 0f ? grassColor : grassColor2;
                Color32 clip = Mathf.Sin(60f * Mathf.Pow(1f - graphCenter, 3) + (currentDistance * 0.1f)) > 0f? clipColor : clipColor2;

                if (x < span)
                {
                    displayPixels[i] = grass; // Grass
                }
                else if (x >= span && x < roadRender1)
                {
                    displayPixels[i] = clip;        // Clip
                }
                else if (x >= roadRender1 && x < roadRender2)
                {
                    displayPixels[i] = roadColor;  // Road
                }
                else if (x >= roadRender2 && x < span2)
                {
                    displayPixels[i] = clip;        // Clip
                }
                else if (x >= span2)
                {
                    displayPixels[i] = grass; //Grass
                }


                i++;
            }

        }

        // Draw skybox
        int rawWidth = skyboxRawTexture.width;
        int rawHeight = skyboxRawTexture.height;
        int sourceX = 0;
        int sourceY = 0;

        for (int x = 0; x < width; x++)
        {
            sourceY = 0;
            for (int y = horizon; y < height; y++)
            {
                // Source columns wrap at the sky texture's width and source rows wrap at its
                // height.
                Color32 color = skyboxPixels[(sourceY * rawWidth) + sourceX];
                color.a = 255;
                displayPixels[(y * width) + x] = color;
                // sourceY is reset per column, so every column starts from the same sky row.
                sourceY++;
                if(sourceY >= rawHeight)
                {
                    sourceY = 0;
                }
            }
            sourceX++;
            if(sourceX >= rawWidth)
            {
                sourceX = 0;
            }

        }

        // Push to the display
        displayTexture.Apply(false, false);

    }

    private void OnDestroy()
    {
        if (displayTexture)
        {
            // Both textures are created at runtime in Awake, so they are destroyed here with the
            // component.
            Destroy(displayTexture);
            displayTexture = null;
        }


        if (playerTexture)
        {
            Destroy(playerTexture);
            playerTexture = null;
        }
    }

    private void OnDrawGizmos()
    {
        Vector3 lineFrom = Vector3.zero;
        Gizmos.color = Color.yellow;
        Vector3 lastDirection = Vector3.forward;
        foreach (var n in trackNodes)
        {
            Vector3 prevLineFrom = lineFrom;
            Gizmos.DrawSphere(lineFrom, 0.1f);
            // A curve of 1 turns the heading 90 degrees about the up axis before stepping forward
            // by that node's distance.
            lastDirection = Quaternion.AngleAxis(n.curve * 90f, Vector3.up) * lastDirection;
            lineFrom += lastDirection * n.distance;
            Gizmos.DrawLine(prevLineFrom, lineFrom);
            Gizmos.DrawSphere(lineFrom, 0.1f);
        }
    }
}
