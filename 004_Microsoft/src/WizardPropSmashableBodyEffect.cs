/*
 * Adds a body adjustment effect to characters hit by a smash, optionally only player characters,
 * configured with this prop's body scales and sounds.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class WizardPropSmashableBodyEffect : WizardPropSmashable
{
  [SerializeField] private WizardEffectCharacterBodyAdjustment_BodyScale[] bodyScales;
  [SerializeField] private bool bOnlyPlayerCharacter;
  [SerializeField] private WizardEffectCharacterBodyAdjustment_Sound[] sounds;

  protected override void OnSmashedLocal(List<CharacterCustomize> affectedCharacters)
  {
    foreach (var characterCustomize in affectedCharacters)
    {
      // With bOnlyPlayerCharacter false every affected character qualifies; with it true only
      // those carrying a PlayerCharacter component.
      if (!bOnlyPlayerCharacter || characterCustomize.GetComponent<PlayerCharacter>())
      {
        NetworkCoroutine.Instance.StartCoroutine(AddComponent(characterCustomize));
      }
    }
  }

  IEnumerator AddComponent(CharacterCustomize characterCustomize)
  {
    yield return MakeSureThereIsNoInstances<WizardEffectCharacterBodyAdjustment>(characterCustomize);

    if (characterCustomize)
    {
      var bigNose = characterCustomize.gameObject.AddComponent<WizardEffectCharacterBodyAdjustment>();
      if (bigNose)
      {
        // The effect gets its own array of body scales filled by Array.Copy, whereas sounds is the
        // same array this prop holds.
        bigNose.bodyScales = new WizardEffectCharacterBodyAdjustment_BodyScale[this.bodyScales.Length];
        bigNose.sounds = this.sounds;
        System.Array.Copy(this.bodyScales, bigNose.bodyScales, this.bodyScales.Length);
      }
    }
  }
}
