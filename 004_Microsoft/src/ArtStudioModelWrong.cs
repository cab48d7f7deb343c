/*
 * Drives one renderer that shows a single wrong color. ArtStudioModel calls SetColor, which stops
 * any running fade. For a color, it starts a one-second fade from the current color on the model's
 * coroutine runner. For null, it makes the color transparent and disables the renderer.
 */
using System;
using System.Collections;
using UnityEngine;

[Serializable]
public class ArtStudioModelWrong
{
    [SerializeField] private Renderer renderer;
    
    private static int Shader_ColorID = Shader.PropertyToID("_Color");
    private MaterialPropertyBlock propertyBlock;
    private Coroutine animateColorCoroutine;

    public void SetColor(ArtStudioModel model, Color? color)
    {
        if (animateColorCoroutine != null)
        {
            // The coroutine was started on the model, so it must be stopped there too.
            model.StopCoroutine(animateColorCoroutine);
        }

        if (color != null)
        {
            animateColorCoroutine = model.StartCoroutine(AnimateColor(color.Value));
        }
        else
        {
            // With no property block yet, no color has been shown, so there is nothing to fade
            // out.
            if (propertyBlock != null)
            {
                Color hiddenColor = propertyBlock.GetColor(Shader_ColorID);
                hiddenColor.a = 0;
                propertyBlock.SetColor(Shader_ColorID, hiddenColor);
                
                renderer.SetPropertyBlock(propertyBlock);
                renderer.enabled = false;
            }
        }
    }

    private IEnumerator AnimateColor(Color color)
    {
        if (propertyBlock == null)
        {
            // On first use the fade starts from transparent white.
            propertyBlock = new MaterialPropertyBlock();
            propertyBlock.SetColor(Shader_ColorID, new Color(1, 1, 1, 0));
            renderer.SetPropertyBlock(propertyBlock);
        }


        Color currentColor = propertyBlock.GetColor(Shader_ColorID);

        float lerpVal = 0;
        float time = Time.time;


        renderer.enabled = true;

        while (lerpVal <= 1)
        {
            yield return null;

            // lerpVal is the number of seconds since the fade began. The loop ends once it passes
            // 1, and Color.Lerp clamps t, so the last frame sets the exact target.
            lerpVal = (Time.time - time) / 1f;
            Color lerpColor = Color.Lerp(currentColor, color, lerpVal);
            
            propertyBlock.SetColor(Shader_ColorID, lerpColor);
            renderer.SetPropertyBlock(propertyBlock);
        }

        // The renderer stays on only if the target color is not fully transparent.
        renderer.enabled = color.a > 0;
    }

    public void Hide()
    {
        renderer.enabled = false;
    }
}
