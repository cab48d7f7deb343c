/*
 * When the prop is smashed, each affected character receives a material-blend effect component
 * configured from this prop's serialized settings. For each character, a coroutine on the shared
 * NetworkCoroutine instance first waits on MakeSureThereIsNoInstances and only then adds and fills
 * in the component.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class WizardPropSmashableMaterialEffect : WizardPropSmashable
{
    [SerializeField] private Material material;
    [Tooltip("The amount of time it takes to blend using _BlendEffect shader property")] [SerializeField]
    private float blendSeconds = 0.5f;
    [Tooltip("How long the effect lasts for")] [SerializeField]
    private float effectLastForSeconds = 10f;
    [Tooltip("A looping sound which gets attached to the player")] [SerializeField] [FMODUnity.EventRef]
    private string loopSound;

    protected override void OnSmashedLocal(List<CharacterCustomize> affectedCharacters)
    {
        foreach (CharacterCustomize characterCustomize in affectedCharacters)
        {
            NetworkCoroutine.Instance.StartCoroutine(Apply());

            IEnumerator Apply()
            {
                yield return MakeSureThereIsNoInstances<WizardEffectCharacterMaterialAdjustment>(characterCustomize);
                // The character may be destroyed during that wait, so it is checked again before
                // the component is added.
                if (characterCustomize)
                {
                    WizardEffectCharacterMaterialAdjustment comp =
                        characterCustomize.gameObject.AddComponent<WizardEffectCharacterMaterialAdjustment>();
                    if (comp)
                    {
                        // Each character gets its own copy of the material, so adjusting it leaves
                        // the shared asset untouched.
                        comp.materialInstance = new Material(material);
                        comp.blendSeconds = blendSeconds;
                        comp.effectLastForSeconds = effectLastForSeconds;
                        comp.loopSound = loopSound;
                    }
                }
            }
        }
    }
}
