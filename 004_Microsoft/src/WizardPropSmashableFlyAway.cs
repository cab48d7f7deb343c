/*
 * Gives every character caught in a smash a fly-away effect, passing on the particle prefab to
 * attach, an animator controller override and the effect duration.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class WizardPropSmashableFlyAway : WizardPropSmashable
{
  [SerializeField] private BaseParticle attachToCharacterFXPrefab;
  [SerializeField] private RuntimeAnimatorController characterOverrideController;
  [SerializeField] [Tooltip("How long the effect lasts for")] private float effectLastForSeconds = 10f;

  protected override void OnSmashedLocal(List<CharacterCustomize> affectedCharacters)
  {
    foreach (var characterCustomize in affectedCharacters)
    {
      // Every character in the list is affected, players or not.
      NetworkCoroutine.Instance.StartCoroutine(AddComponent(characterCustomize));
    }
  }

  IEnumerator AddComponent(CharacterCustomize characterCustomize)
  {
    yield return MakeSureThereIsNoInstances<WizardEffectCharacterFlyAway>(characterCustomize);

    if (characterCustomize)
    {
      // Any earlier fly-away component was removed above, so the character ends with only this
      // one.
      var bigNose = characterCustomize.gameObject.AddComponent<WizardEffectCharacterFlyAway>();
      if (bigNose)
      {
        bigNose.effectLastForSeconds = this.effectLastForSeconds;
        bigNose.attachToCharacterFXPrefab = this.attachToCharacterFXPrefab;
        bigNose.characterOverrideController = this.characterOverrideController;
      }
    }
  }
}
