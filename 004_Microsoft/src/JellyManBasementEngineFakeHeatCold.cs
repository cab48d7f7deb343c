/*
 * Tints the engine for heat or cold. The temperature is mapped from -1..1 to 0..1 and read from
 * two gradients. One colours every light in the list. The other sets the engine renderer's
 * emissive colour through a reused property block.
 */
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
public class JellyManBasementEngineFakeHeatCold : MonoBehaviour
{
    private static int Shader_PropertyID_EmissionColor = Shader.PropertyToID("_EmissiveColour");

    [SerializeField]
    private Light[] lights;
    [SerializeField]
    private Gradient lightHeatColorGradient;
    [SerializeField]
    private Renderer engineRenderer;
    [SerializeField]
    [GradientUsage(true)]
    private Gradient engineHeatColorGradient;

    private MaterialPropertyBlock propertyBlock;

    public void UpdateLightState(float engineTemp)
    {
        // -1 maps to 0, 0 to 0.5, and 1 to 1.
        engineTemp = (engineTemp + 1f) / 2f;
        Color lightColor = lightHeatColorGradient.Evaluate(engineTemp);
        for (int i = 0; i < lights.Length; i++)
        {
            if (lights[i])
            {
                lights[i].color = lightColor;
            }
        }
        if (engineRenderer)
        {
            Color engineColor = engineHeatColorGradient.Evaluate(engineTemp);
            if (propertyBlock == null)
            {
                propertyBlock = new MaterialPropertyBlock();
            }
            // Reads the current block first so other per-renderer properties survive, and only the
            // emissive colour is overwritten.
            engineRenderer.GetPropertyBlock(propertyBlock);
            propertyBlock.SetColor(Shader_PropertyID_EmissionColor, engineColor);
            engineRenderer.SetPropertyBlock(propertyBlock);
        }
    }
}
