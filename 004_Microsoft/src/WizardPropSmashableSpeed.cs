/*
 * Smashing this prop gives a timed speed effect to the affected characters that carry a
 * PlayerCharacter component. For each one, a coroutine on the shared NetworkCoroutine instance
 * waits on MakeSureThereIsNoInstances. It then adds a speed effect component and copies in the
 * scale, duration, particle prefab and movement sound.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class WizardPropSmashableSpeed : WizardPropSmashable
{
    [SerializeField] private BaseParticle fxPrefab;
    [Tooltip("How long the effect lasts for")] [SerializeField]
    private float effectLastForSeconds = 10f;

    [SerializeField] private float speedScale = 2f;

    [SerializeField] [FMODUnity.EventRef]
    private string speedMovementSound = "event:/Objects/Wizard/Objects_Wizard_Potion_Speed_Movement";

    protected override void OnSmashedLocal(List<CharacterCustomize> affectedCharacters)
    {
        foreach (CharacterCustomize characterCustomize in affectedCharacters)
        {
            // Apply is started only inside this check, so characters without PlayerCharacter get
            // no speed component.
            if (characterCustomize.GetComponent<PlayerCharacter>())
            {
                NetworkCoroutine.Instance.StartCoroutine(Apply());
            }

            IEnumerator Apply()
            {
                yield return MakeSureThereIsNoInstances<WizardEffectCharacterSpeed>(characterCustomize);
                WizardEffectCharacterSpeed comp =
                    characterCustomize.gameObject.AddComponent<WizardEffectCharacterSpeed>();
                if (comp)
                {
                    comp.speedScale = speedScale;
                    comp.effectLastForSeconds = effectLastForSeconds;
                    comp.fxPrefab = fxPrefab;
                    comp.speedMovementSound = speedMovementSound;
                }
            }
        }
    }
}
