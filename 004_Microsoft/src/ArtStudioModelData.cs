/*
 * Describes one paintable part of the model: its target color, its renderer and the number of hits
 * needed. CheckColor counts a matching color as one more hit, capped at requiredHits.
 * SetCurrentHits tints the renderer from white toward the target in proportion to the hits, using
 * a MaterialPropertyBlock so the shared material is left untouched.
 */
using System;
using HawkNetworking;
using UnityEngine;

[Serializable]
public class ArtStudioModelData
{
    [SerializeField] private ColorScriptableObject targetColor;
    [SerializeField] private Renderer renderer;
    [SerializeField] private byte requiredHits = 3;
    
    private static int Shader_ColorID = Shader.PropertyToID("_Color");
    private MaterialPropertyBlock propertyBlock;
    private sbyte currentHits;

    public void ApplyAColor(Color color)
    {
        if (propertyBlock == null)
        {
            propertyBlock = new MaterialPropertyBlock();
        }
        
        propertyBlock.SetColor(Shader_ColorID, color);
        
        renderer.SetPropertyBlock(propertyBlock);
    }

    public void SetCurrentHits(sbyte currentHits)
    {
        // An unchanged count skips the repaint.
        if (this.currentHits == currentHits)
        {
            return;
        }

        this.currentHits = currentHits;
        if (propertyBlock == null)
        {
            propertyBlock = new MaterialPropertyBlock();
        }
        
        Color color = targetColor.GetColor();
        if (currentHits >= 0)
        {
            // Example: with 3 required hits and 1 current hit, t is 1/3, so the color sits a third
            // of the way from white to the target. A negative count leaves the pure target color.
            color = Color.Lerp(Color.white, color, (float)currentHits / requiredHits);
        }
        
        propertyBlock.SetColor(Shader_ColorID, color);
        
        renderer.SetPropertyBlock(propertyBlock);
    }

    public bool CheckColor(ColorScriptableObject color, out sbyte hitIndex)
    {
        hitIndex = 0;
        
        if (color != targetColor)
        {
            return false;
        }

        if (!color)
        {
            return false;
        }

        // A full part refuses the hit, so if no other part accepts the color, ServerApplyColor
        // records it as a wrong color.
        if (currentHits == requiredHits)
        {
            return false;
        }

        sbyte nexHitCount = (sbyte)(currentHits + 1);
        // Clamped to the range from 0 to requiredHits, then stored through SetCurrentHits, which
        // repaints the part.
        nexHitCount = (sbyte)Mathf.Clamp(nexHitCount, 0, requiredHits);
        hitIndex = nexHitCount;
        SetCurrentHits(nexHitCount);
        
        return true;
    }

    /// <summary>
    /// Returns without doing anything if the part has never been painted, because there is no
    /// property block yet.
    /// </summary>
    public void Reset()
    {
        if (propertyBlock == null)
        {
            return;
        }
        
        propertyBlock.SetColor(Shader_ColorID, Color.white);
        
        renderer.SetPropertyBlock(propertyBlock);

        currentHits = 0;
    }

    public bool IsCorrect()
    {
        return currentHits == requiredHits;
    }
    
    #region Getters
    
    public ColorScriptableObject GetTargetColor()
    {
        return targetColor;
    }

    public byte GetTargetHits()
    {
        return requiredHits;
    }
    #endregion
}
