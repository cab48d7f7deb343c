/*
 * Gives player characters near a smash a jump effect, copying this prop's jump scale, duration and
 * two particle prefabs onto a WizardEffectCharacterJump component.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class WizardPropSmashableJump : WizardPropSmashable
{
  [SerializeField] private BaseParticle fxPrefab;
  [SerializeField] private BaseParticle jumpFXPrefab;
  [SerializeField] [Tooltip("How long the effect lasts for")] private float effectLastForSeconds = 10f;
  [SerializeField] private float jumpScale = 2f;

  protected override void OnSmashedLocal(List<CharacterCustomize> affectedCharacters)
  {
    foreach (var characterCustomize in affectedCharacters)
    {
      // Characters without a PlayerCharacter component are skipped.
      if (characterCustomize.GetComponent<PlayerCharacter>())
      {
        NetworkCoroutine.Instance.StartCoroutine(AddComponent(characterCustomize));
      }
    }
  }

  IEnumerator AddComponent(CharacterCustomize characterCustomize)
  {
    yield return MakeSureThereIsNoInstances<WizardEffectCharacterJump>(characterCustomize);

    // The character can be destroyed while old effects are being removed over several frames, so
    // it is checked before adding the component.
    if (characterCustomize)
    {
      var bigNose = characterCustomize.gameObject.AddComponent<WizardEffectCharacterJump>();
      if (bigNose)
      {
        bigNose.jumpScale = this.jumpScale;
        bigNose.effectLastForSeconds = this.effectLastForSeconds;
        bigNose.fxPrefab = this.fxPrefab;
        bigNose.jumpFXPrefab = this.jumpFXPrefab;
      }
    }
  }
}
