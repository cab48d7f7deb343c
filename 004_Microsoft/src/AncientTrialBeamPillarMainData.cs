using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// One stage of the centre pillar: the side pillar type that belongs at this place in the order,
/// and the renderer whose glow shows the stage filled.
/// </summary>
[Serializable]
public class AncientTrialBeamPillarMainData
{
    private static readonly int GlowID = Shader.PropertyToID("_Emission");

    public AncientTrialBeamPillarType correctType;
    public Renderer glowRenderer;

    [NonSerialized]
    private float glow;

    /// <summary>
    /// Moves the stage's glow to the target over the given seconds.
    /// </summary>
    public IEnumerator AnimateGlow(float targetGlow, float seconds)
    {
        float startGlow = glow;
        float time = 0.0f;
        while (time < seconds)
        {
            time += Time.deltaTime;
            SetGlow(Mathf.Lerp(startGlow, targetGlow, seconds > 0.0f ? time / seconds : 1.0f));
            yield return null;
        }
        SetGlow(targetGlow);
    }

    private void SetGlow(float glow)
    {
        this.glow = glow;
        if (glowRenderer && glowRenderer.material)
        {
            glowRenderer.material.SetFloat(GlowID, glow);
        }
    }
}
