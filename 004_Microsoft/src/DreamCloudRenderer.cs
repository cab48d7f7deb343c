/*
 * Builds a flat grid mesh on a child object and animates its vertex heights with multiplied Perlin
 * noise to form a rolling cloud surface. In edit mode the mesh is rebuilt on Awake and on every
 * inspector change. In play mode it is built on demand and animated every frame only while a
 * gameplay camera is inside the camera trigger. ReconstructCloud creates the vertex arrays and
 * mesh that Animate reads and rewrites, so it must run before Animate. The child object and mesh
 * are marked DontSave, so they are rebuilt rather than stored with the scene.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

[ExecuteAlways, ExecuteInEditMode]
public class DreamCloudRenderer : PlayerVisibilityRenderer
{
    [SerializeField] private Material material;
    /// <summary>
    /// Vertex counts along X and Z at one-unit spacing; 10 by 10 vertices span 9 by 9 units centred
    /// on this transform.
    /// </summary>
    [SerializeField] private int verticesWidth = 10;
    [SerializeField] private int verticesLength = 10;
    /// <summary>
    /// Each vertex's y is the product of its octave noise values times this height.
    /// </summary>
    [SerializeField] private float height = 1.0f;
    [SerializeField] private float speed = 1.0f;
    /// <summary>
    /// Each entry scales grid coordinates for one noise octave. The octave values are multiplied
    /// together, so adding octaves tends to lower the surface.
    /// </summary>
    [SerializeField] private float[] octaves;
    /// <summary>
    /// When assigned, Animate replaces its keys every frame with a 200-sample plot of the same
    /// noise product.
    /// </summary>
    [SerializeField] private AnimationCurve octavesVisual;
    [SerializeField] private WobblyAudioCameraTrigger cameraTrigger;

    private Mesh mesh;
    private Vector3[] vertices;
    private Vector3[] normals;
    private ushort[] indices;

    private GameObject cloudGameObject;
    private Coroutine animateUpdateCoroutine;

    protected override void Awake()
    {
        base.Awake();

        // Edit mode only builds the mesh; the camera hooks below apply to play mode.
        if (!Application.isPlaying)
        {
            ReconstructCloud();
            return;
        }

        if (cameraTrigger)
        {
            // A camera may already be inside when this starts, and no enter event will follow for
            // it, so it is handled here.
            var currentCameras = cameraTrigger.GetGameplayCameras();
            if(currentCameras.Count > 0)
                OnFirstCameraEntered(currentCameras.First());

            cameraTrigger.onFirstCameraEntered += OnFirstCameraEntered;
            cameraTrigger.onLastCameraExited += OnLastCameraExited;
        }
    }

    private void OnValidate()
    {
        ReconstructCloud();
    }

    private void OnFirstCameraEntered(GameplayCamera gameplayCamera)
    {
        if(!cloudGameObject)
            ReconstructCloud();

        if (animateUpdateCoroutine != null)
            StopCoroutine(animateUpdateCoroutine);

        animateUpdateCoroutine = StartCoroutine(AnimateUpdate());
    }

    private void OnLastCameraExited(GameplayCamera gameplayCamera)
    {
        // The this check skips the work if the event arrives after this component has been
        // destroyed.
        if (this && animateUpdateCoroutine != null)
        {
            StopCoroutine(animateUpdateCoroutine);
            animateUpdateCoroutine = null;
        }
    }

    private void ReconstructCloud()
    {
        MeshRenderer meshRenderer;
        MeshFilter meshFilter;

        // The child is reused across rebuilds, so repeated OnValidate calls do not keep adding new
        // children.
        if(!cloudGameObject)
        {
            cloudGameObject = new GameObject("Cloud Renderer");
            cloudGameObject.transform.parent = transform;
            cloudGameObject.transform.localPosition = Vector3.zero;
            cloudGameObject.transform.localRotation = Quaternion.identity;
            cloudGameObject.transform.localScale = Vector3.one;
            cloudGameObject.hideFlags |= HideFlags.DontSave;

            meshRenderer = cloudGameObject.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = material;
            meshFilter = cloudGameObject.AddComponent<MeshFilter>();
        }
        else
        {
            meshRenderer = cloudGameObject.GetComponent<MeshRenderer>();
            meshFilter = cloudGameObject.GetComponent<MeshFilter>();
        }

        if(!mesh)
        {
            mesh = new Mesh();
            mesh.name = "Cloud Mesh";
            mesh.hideFlags |= HideFlags.DontSave;
            mesh.MarkDynamic();
        }

        // Shifts the grid by half the counts to centre it; with 10 vertices, x runs from -5 to 4.
        Vector3 middleOffset = new Vector3(-verticesWidth * 0.5f, 0, -verticesLength * 0.5f);

        vertices = new Vector3[verticesWidth * verticesLength];
        normals = new Vector3[vertices.Length];
        indices = new ushort[vertices.Length * 6];
        
        int index = 0;
        for (int z = 0; z < verticesLength; z++)
        {
            for(int x = 0; x < verticesWidth; x++)
            {
                Vector3 vertexPosition = new Vector3(x, 0, z);
                vertexPosition += middleOffset;
                normals[index] = Vector3.up;
                vertices[index++] = vertexPosition;
            }
        }

        // 16-bit indices cap the grid at 65535 vertices. For example, a 256
        // by 256 grid would wrap.
        int vert = 0;
        for (int z = 0; z < verticesLength - 1; z++)
        {
            for (int x = 0; x < verticesWidth - 1; x++)
            {
                // Each quad emits two triangles. For width 10 at x = 0, z = 0, they are (0, 10, 1)
                // and (1, 10, 11).
                int baseIndex = x + z * verticesWidth;
                indices[vert] = (ushort)baseIndex;
                indices[vert + 1] = (ushort)(baseIndex + verticesWidth);
                indices[vert + 2] = (ushort)(baseIndex + 1);
                indices[vert + 3] = indices[vert + 2];
                indices[vert + 4] = indices[vert + 1];
                indices[vert + 5] = (ushort)(baseIndex + 1 + verticesWidth);

                vert += 6;
            }
        }

        // A failed upload is logged, and the filter and material are still assigned afterwards.
        try
        {
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetIndices(indices, MeshTopology.Triangles, 0, true);
        }
        catch(Exception exception)
        {
            Debug.LogError(exception);
        }

        meshFilter.sharedMesh = mesh;
        meshRenderer.sharedMaterial = material;
    }

    protected override void OnEnable()
    {
        base.OnEnable();
    }

    protected override void OnDisable()
    {
        base.OnDisable();
    }

    /// <summary>
    /// Does nothing in play mode, where AnimateUpdate drives Animate instead.
    /// </summary>
    private void EditorUpdate()
    {
        if (Application.isPlaying)
            return;

        Animate();
    }

    private IEnumerator AnimateUpdate()
    {
        while(true)
        {
            yield return null;
            Animate();
        }
    }

    private void Animate()
    {
        int index = 0;
        // The same time offset is added to both noise coordinates, so the pattern slides
        // diagonally across the grid.
        float time = Time.time * speed;
        for (int level = 0; level < verticesLength; level++)
        {
            for (int rank = 0; rank < verticesWidth; rank++)
            {
                float noise = 1.0f;
                Vector3 position = vertices[index];
                if (octaves != null)
                {
                    for (int z = 0; z < octaves.Length; z++)
                    {
                        float x1Coord = rank * octaves[z] + time;
                        float y1Coord = level * octaves[z] + time;

                        float octaveNoise = Mathf.PerlinNoise(x1Coord, y1Coord);

                        noise *= octaveNoise;
                    }
                }

                // Only y changes; x and z keep the grid positions set by ReconstructCloud.
                position.y = noise * height;

                vertices[index++] = position;
            }
        }

        if(octavesVisual != null)
        {
            octavesVisual.keys = null;
            // Samples x from 0.005 to 199.005 in steps of 1, using the same coordinate on both
            // noise axes.
            for(int index1 = 0; index1 < 200; index1++)
            {
                float value = 1.0f;
                float value1 = index1 + 0.005f;
                for (int z = 0; z < octaves.Length; z++)
                {
                    float x1Coord = value1 * octaves[z] + time;
                    float y1Coord = value1 * octaves[z] + time;

                    float octaveNoise = Mathf.PerlinNoise(x1Coord, y1Coord);

                    value *= octaveNoise;
                }

                octavesVisual.AddKey(value1, value);
            }
        }

        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        // The flat Vector3.up normals are uploaded first and then replaced by normals recalculated
        // from the displaced triangles.
        mesh.RecalculateNormals();
    }

    private void CalculateFaceNormals()
    {
        int vert = 0;
        for (int z = 0; z < verticesLength - 1; z++)
        {
            for (int x = 0; x < verticesWidth - 1; x++)
            {
                Vector3 zero = vertices[vert];
                Vector3 one = vertices[vert + 1];
                Vector3 two = vertices[vert + verticesWidth];

                Vector3 curToOne = one - zero;
                Vector3 curToTwo = two - zero;

                Vector3 normal = -Vector3.Cross(curToOne, curToTwo);
                normal.Normalize();

                normals[vert] = normal;

                vert++;
            }
        }
    }
}
