/*
 * Swaps a character's material for materialInstance, fades the shader's _BlendEffect in, holds it,
 * then fades it out, while a looping sound plays on the mesh root bone. Start applies the material
 * and starts the sound. Blend, started in OnEnable, drives the fade and removes the component.
 * OnDestroy zeroes the property, restores the default material and fades out the sound.
 */
using UnityEngine;
using FMODUnity;

[DisallowMultipleComponent]
public class WizardEffectCharacterMaterialAdjustment : MonoBehaviour
{
    public Material materialInstance;
    public float blendSeconds = 0.2f;
    public float effectLastForSeconds = 10f;
    public string loopSound;

    private CharacterCustomize characterCustomize;
    private FMOD.Studio.EventInstance loopInstance;

    static int Shader_BlendEffect = Shader.PropertyToID("_BlendEffect");

    private void Start()
    {
        characterCustomize = GetComponent<CharacterCustomize>();
        if (characterCustomize)
        {
            // The effect material takes the default material's main texture, so the character's
            // texture is kept under the effect.
            materialInstance.mainTexture = characterCustomize.GetDefaultMaterial().mainTexture;
            characterCustomize.ApplyMaterial(materialInstance);

            if (!string.IsNullOrEmpty(loopSound))
            {
                loopInstance = RuntimeManager.CreateInstance(loopSound);
                RuntimeManager.AttachInstanceToGameObject(loopInstance, characterCustomize.GetSkinnedMeshRenderer().rootBone);
                loopInstance.start();
            }
        }
    }

    private void OnEnable()
    {
        StartCoroutine(Blend());
    }

    private System.Collections.IEnumerator Blend()
    {
        // Waiting one frame lets Start set characterCustomize before the first write.
        yield return null;

        float blend = 0f;
        float time = Time.time;
        while (blend <= 1f)
        {
            yield return null;

            // The last step of a ramp can pass the end: with blendSeconds 0.2, a frame at 0.25 s
            // writes 1.25, and on the way down 1 - 1.25 = -0.25; OnDestroy writes 0 afterwards.
            blend = (Time.time - time) / blendSeconds;
            if (characterCustomize)
            {
                characterCustomize.GetMaterialPropertyBlock().SetFloat(Shader_BlendEffect, blend);
                characterCustomize.ApplyPropertyBlock();
            }
        }

        yield return new WaitForSeconds(effectLastForSeconds);

        blend = 0f;
        time = Time.time;

        while (blend <= 1f)
        {
            yield return null;
            blend = (Time.time - time) / blendSeconds;
            if (characterCustomize)
            {
                characterCustomize.GetMaterialPropertyBlock().SetFloat(Shader_BlendEffect, 1f - blend);
                characterCustomize.ApplyPropertyBlock();
            }
        }

        Destroy(this);
    }

    private void OnDestroy()
    {
        if (characterCustomize)
        {
            characterCustomize.GetMaterialPropertyBlock().SetFloat(Shader_BlendEffect, 0f);
            characterCustomize.ApplyPropertyBlock();
            characterCustomize.ApplyDefaultMaterial();
        }

        // isValid is false for an instance that was never created, as when loopSound is empty or
        // there is no CharacterCustomize.
        if(loopInstance.isValid())
        {
            loopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            loopInstance.release();
        }
    }
}
