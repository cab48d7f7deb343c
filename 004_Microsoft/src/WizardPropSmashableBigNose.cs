/*
 * Applies the big-nose effect to every character caught in a smash by adding a
 * WizardEffectCharacterBigNose component that carries this prop's nose prefab, timings and sounds.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class WizardPropSmashableBigNose : WizardPropSmashable
{
  [SerializeField] private GameObject nosePrefab;
  [SerializeField] [Tooltip("How long the effect lasts for")] private float effectLastForSeconds = 10f;

  [SerializeField] private float growSeconds = 1f;
  [SerializeField] private float shrinkSeconds = 1f;
  [SerializeField, EventRef] private string growSoundOneshot;
  [SerializeField, EventRef] private string shrinkSoundOneshot;

  protected override void OnSmashedLocal(List<CharacterCustomize> affectedCharacters)
  {
    foreach (var characterCustomize in affectedCharacters)
    {
      // Coroutines run on NetworkCoroutine because this prop's GameObject is already inactive when
      // OnSmashedLocal is called, and Unity cannot start coroutines on an inactive object.
      NetworkCoroutine.Instance.StartCoroutine(AddComponent(characterCustomize));
    }
  }

  IEnumerator AddComponent(CharacterCustomize characterCustomize)
  {
    yield return MakeSureThereIsNoInstances<WizardEffectCharacterBigNose>(characterCustomize);

    // Checked again because the character may have been destroyed during the frames spent removing
    // old instances.
    if (characterCustomize)
    {
      var bigNose = characterCustomize.gameObject.AddComponent<WizardEffectCharacterBigNose>();
      if (bigNose)
      {
        bigNose.nosePrefab = this.nosePrefab;
        bigNose.effectLastForSeconds = this.effectLastForSeconds;
        bigNose.growSeconds = this.growSeconds;
        bigNose.shrinkSeconds = this.shrinkSeconds;
        bigNose.growSoundOneshot = this.growSoundOneshot;
        bigNose.shrinkSoundOneshot = this.shrinkSoundOneshot;
      }
    }
  }
}
