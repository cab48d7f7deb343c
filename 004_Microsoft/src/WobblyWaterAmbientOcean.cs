/*
 * Drives the ocean lapping ambience from a baked top-down texture. Each frame it samples eight
 * points on a ring around every gameplay camera that is not in a tunnel. Each point is mapped into
 * the baked texture through the stored view-projection matrix. The non-zero sample closest to any
 * camera within hearing range wins. If one exists, the FMOD event is started or kept playing and
 * its OceanDistance parameter is set to that distance; otherwise the event fades out.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.Global)]
public class WobblyWaterAmbientOcean : UnitySingleton<WobblyWaterAmbientOcean>
{
    /// <summary>
    /// Radius of the sampling ring around each camera.
    /// </summary>
    private const float MaxDistance = 10.0f;
    /// <summary>
    /// Samples farther than this from their camera are ignored.
    /// </summary>
    private const float MaxHearDistance = 30.0f;
    private const string OceanEvent = "event:/Ambience/Amb_2D_Water_Lapping_Ocean";

    /// <summary>
    /// Eight points 45 degrees apart on a horizontal circle of radius MaxDistance, for example
    /// (0,0,10), (7.07,0,7.07) and (10,0,0).
    /// </summary>
    private static Vector3[] SamplePointOffsets =
    {
        Quaternion.AngleAxis(0, Vector3.up) * Vector3.forward * MaxDistance,
        Quaternion.AngleAxis(45, Vector3.up) * Vector3.forward * MaxDistance,
        Quaternion.AngleAxis(90, Vector3.up) * Vector3.forward * MaxDistance,
        Quaternion.AngleAxis(135, Vector3.up) * Vector3.forward * MaxDistance,
        Quaternion.AngleAxis(180, Vector3.up) * Vector3.forward * MaxDistance,
        Quaternion.AngleAxis(225, Vector3.up) * Vector3.forward * MaxDistance,
        Quaternion.AngleAxis(270, Vector3.up) * Vector3.forward * MaxDistance,
        Quaternion.AngleAxis(315, Vector3.up) * Vector3.forward * MaxDistance,
    };
    
    /// <summary>
    /// Exposed through the accessors below; textureSize also sets the pixel range used in
    /// SampleDepth.
    /// </summary>
    [SerializeField] private int textureSize = 1024;
    [SerializeField] private float orthoSize = 1000.0f;
    [SerializeField] private float height = 1000.0f; 
    [SerializeField] private float distance = 2000.0f;
    
    /// <summary>
    /// Serialized baked data that this class only reads. Without bakedTexture, Update returns at
    /// once.
    /// </summary>
    [SerializeField, HideInInspector] private Texture2D bakedTexture;
    [SerializeField, HideInInspector] private Matrix4x4 vpMatrix;
    [SerializeField, HideInInspector] private float nearClipPlaneBaked;
    [SerializeField, HideInInspector] private float farClipPlaneBaked;
    
    private FMOD.Studio.EventInstance oceanInstance;
    private FMOD.Studio.PARAMETER_ID parameterid_OceanDistance;

    private void Start()
    {
        // Cache the parameter id so it doesn't have to be looked up every time
        var eventDescription = FMODUnity.RuntimeManager.GetEventDescription(OceanEvent);
        eventDescription.getParameterDescriptionByName("OceanDistance", out var parameterDescription);
        parameterid_OceanDistance = parameterDescription.id;
    }

    private void OnDestroy()
    {
        if (oceanInstance.isValid())
        {
            oceanInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            oceanInstance.release();
            oceanInstance.clearHandle();
        }
    }
        
    private void Update()
    {
        if (!bakedTexture)
        {
            return;
        }
        
        List<GameplayCamera> cameras = UnitySingleton<GameplayCameraManager>.Instance.GetCameras();
        // Stays 0 unless some sample returns a non-zero value, and that value is what turns the
        // sound on.
        float minShoreDistance = 0.0f;
        // Starting at MaxHearDistance means only samples nearer than 30 units can be chosen.
        float closestCameraDistance = MaxHearDistance;
        
        for (int camid = 0; camid < cameras.Count; camid++)
        {
            GameplayCamera gameplayCamera = cameras[camid];
            if (gameplayCamera.GetGameplayCameraTunnel().IsInTunnel())
            {
                continue;
            }

            Vector3 cameraPosition = gameplayCamera.transform.position;
            for (int sampleid = 0; sampleid < SamplePointOffsets.Length; sampleid++)
            {
                Vector3 offset = SamplePointOffsets[sampleid];
                float shoreDistance = SampleDepth(cameraPosition + offset, out Vector3 sampledPosition);
                // A zero return means the point fell outside the baked area or read a zero pixel,
                // so it is skipped.
                if (shoreDistance == 0.0f)
                {
                    continue;
                }
                
                // Measured to the reconstructed sample position, which includes its height, so it
                // can exceed the 10-unit ring radius.
                float sampledDistanceAmount = (cameraPosition - sampledPosition).magnitude;
                if (sampledDistanceAmount < closestCameraDistance)
                {
                    closestCameraDistance = sampledDistanceAmount;
                    minShoreDistance = shoreDistance;
                }
            }
        }
        
        if (minShoreDistance > 0.0f)
        {
            if (!oceanInstance.isValid())
            {
                oceanInstance = FMODUnity.RuntimeManager.CreateInstance(OceanEvent);
                oceanInstance.start();
            }
            
            // The parameter receives the distance to the nearest sample, not the sampled texture
            // value.
            oceanInstance.setParameterByID(parameterid_OceanDistance, closestCameraDistance);
        }
        else
        {
            if (oceanInstance.isValid())
            {
                oceanInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                oceanInstance.release();
                oceanInstance.clearHandle();
            }
        }
    }

    private float SampleDepth(Vector3 worldPosition, out Vector3 sampledPosition)
    {
        // Make it a flat plane with no Y
        worldPosition.y = 0.0f;
        // Kept as the flattened point whenever the function returns 0.
        sampledPosition = worldPosition;
        
        // MultiplyPoint applies the projective divide, so inside the baked view x and y lie in
        // -1..1.
        Vector4 clipSpacePosition = vpMatrix.MultiplyPoint(worldPosition);
        if (clipSpacePosition.w == -1.0f)
        {
            return 0.0f;
        }
        
        // Maps -1..1 to 0..textureSize. With 1024, an x of 0 becomes pixel 512, and 1 becomes
        // 1024, which the bounds check below rejects.
        clipSpacePosition.x = (clipSpacePosition.x * 0.5f + 0.5f) * textureSize;
        clipSpacePosition.y = (clipSpacePosition.y * 0.5f + 0.5f) * textureSize;
        Vector2 screenCoord = new Vector2(clipSpacePosition.x, clipSpacePosition.y);
        Vector2Int screenCoordi = new Vector2Int((int)screenCoord.x, (int)screenCoord.y);
        if (screenCoordi.x >= 0 && screenCoordi.x < textureSize && screenCoordi.y >= 0 && screenCoordi.y < textureSize && bakedTexture)
        {
            float depthValue = bakedTexture.GetPixel(screenCoordi.x, screenCoordi.y).r;
            // The red channel scaled by the baked far plane: a far plane of 2000 and a red value
            // of 0.6 give 1200.
            float distance = farClipPlaneBaked * depthValue;
            
            worldPosition.y = height;
            worldPosition = worldPosition + Vector3.down * distance;
            // Continuing the example with height 1000: 1000 - 1200 = -200, which is negated to
            // 200.
            worldPosition.y = -worldPosition.y; 
            sampledPosition = worldPosition;
            // Returns the raw red value, not the reconstructed distance.
            return depthValue; 
        }
        
        return 0.0f;
    }
    
    #region Editor
    private void OnDrawGizmosSelected()
    {
        // Runs only in play mode, where the camera manager's cameras can be read.
        if (!Application.isPlaying)
        {
            return;
        }

        List<GameplayCamera> cameras = UnitySingleton<GameplayCameraManager>.Instance.GetCameras();
        Gizmos.color = Color.yellow;
        for (int camid = 0; camid < cameras.Count; camid++)
        {
            Vector3 cameraPosition = cameras[camid].transform.position;
            for (int offsetid = 0; offsetid < SamplePointOffsets.Length; offsetid++)
            {
                Vector3 offsetVector = SamplePointOffsets[offsetid];
                // Draws yellow spheres of radius 0.5 at each camera's eight ring points, at camera
                // height rather than at the y = 0 plane that SampleDepth flattens to.
                Gizmos.DrawSphere(cameraPosition + offsetVector, 0.5f);
            }
        }
    }
    #endregion
        
    #region Accessors
    public int GetTextureSize()
    {
        return textureSize;
    }
        
    public float GetOrthoSize()
    {
        return orthoSize;
    }
        
    public float GetHeight()
    {
        return height;
    }
        
    public float GetDistance()
    {
        return distance;
    }
    #endregion
}
