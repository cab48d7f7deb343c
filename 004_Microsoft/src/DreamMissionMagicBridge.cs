/*
 * Moves a set of cloud renderers between a far and a close distance by writing a shader float
 * through a MaterialPropertyBlock, driven by a mission requirement. On enable the renderers snap
 * to the close distance if the requirement is already met, and to the far distance otherwise.
 * While enabled, a variable change that meets the requirement starts a timed lerp from far to
 * close with a one-shot sound, ending exactly at the close value. The callback is registered in
 * OnEnable and removed in OnDisable.
 */
using FMODUnity;
using System.Collections;
using UnityEngine;

public class DreamMissionMagicBridge : MonoBehaviour
{
    [SerializeField] private MissionCommonComponentRequirement bringInCloudsRequirement;

    [SerializeField] private float cloudsDistanceFar = 300;
    [SerializeField] private float cloudsDistanceClose = 50;

    [SerializeField] private Renderer[] cloudRenderers;

    [SerializeField] private float animationSeconds = 3;

    [SerializeField, EventRef] private string bridgeLowering2DSound = "event:/Objects/DreamMission/Objects_2D_DreamMission_CloudBridge_Lowering";

    /// <summary>
    /// The property id is looked up once and shared by all instances.
    /// </summary>
    private static int Shader_PropertyID_Distance = Shader.PropertyToID("_Distance");

    private MaterialPropertyBlock propertyBlock;
    /// <summary>
    /// Set when the interpolation starts and never reset to null here, so further variable changes
    /// do not start it again.
    /// </summary>
    private Coroutine interpolateCloudsCoroutine;

    private void OnEnable()
    {
        //Listen for when clouds lower or raise
        bringInCloudsRequirement.SetupVariableChangeCallback(OnBringInCloudsChanged);

        //Check on enable
        if (bringInCloudsRequirement.IsRequirementsMet())
        {
            BringInCloudsComplete();
        }
        else
        {
            SetBridgeDistance(cloudsDistanceFar);
        }
    }

    private void OnDisable()
    {
        bringInCloudsRequirement.UnsetupVariableChangeCallback(OnBringInCloudsChanged);
    }

    private void OnBringInCloudsChanged(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
    {
        // activeInHierarchy is checked because Unity cannot start a coroutine on an inactive
        // object.
        if (bringInCloudsRequirement.IsRequirementsMet() && gameObject.activeInHierarchy)
        {
            if (interpolateCloudsCoroutine == null)
            {
                interpolateCloudsCoroutine = StartCoroutine(InterpolateClouds());
            }
        }
    }

    private IEnumerator InterpolateClouds()
    {
        if (propertyBlock != null)
        {
            propertyBlock = new MaterialPropertyBlock();
        }

        if(!string.IsNullOrEmpty(bridgeLowering2DSound))
        {
            RuntimeManager.PlayOneShot(bridgeLowering2DSound);
        }

        float initTime = Time.time;
        float ratioTime = 0;
        // Example: with animationSeconds 3, after 1.5 seconds the ratio is 0.5 and the distance
        // lerps from 300 to 50 to give 175. The final pass may see a ratio above 1, which
        // Mathf.Lerp clamps.
        while (ratioTime <= 1)
        {
            yield return null;

            //Math that out
            ratioTime = (Time.time - initTime) / animationSeconds;

            //Set distance to cloud renderers
            float newDistance = Mathf.Lerp(cloudsDistanceFar, cloudsDistanceClose, ratioTime);
            foreach (Renderer r in cloudRenderers)
            {
                // Reading each renderer's current block first keeps its other property overrides
                // when the block is set back.
                r.GetPropertyBlock(propertyBlock);
                propertyBlock.SetFloat(Shader_PropertyID_Distance, newDistance);
                r.SetPropertyBlock(propertyBlock);
            }
        }

        // Sets the exact close distance after the loop, whatever the last frame's ratio was.
        BringInCloudsComplete();
    }

    private void BringInCloudsComplete()
    {
        SetBridgeDistance(cloudsDistanceClose);
    }

    private void SetBridgeDistance(float distance)
    {
        // Created lazily because OnEnable can call this before any interpolation has run.
        if (propertyBlock == null)
        {
            propertyBlock = new MaterialPropertyBlock();
        }

        foreach (Renderer r in cloudRenderers)
        {
            r.GetPropertyBlock(propertyBlock);
            propertyBlock.SetFloat(Shader_PropertyID_Distance, distance);
            r.SetPropertyBlock(propertyBlock);
        }
    }
}
