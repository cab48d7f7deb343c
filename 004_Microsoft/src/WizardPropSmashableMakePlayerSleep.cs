/*
 * Puts things to sleep around a smash in two ways: every ISleepable found above a collider in the
 * overlap sphere is told to sleep for effectLastForSeconds, and each nearby character gets a
 * WizardEffectMakePlayerSleep component with the same duration and a particle prefab.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class WizardPropSmashableMakePlayerSleep : WizardPropSmashable
{
  [SerializeField] private BaseParticle npcSleepingParticlePrefab;
  [SerializeField] [Tooltip("How long the effect lasts for")] private float effectLastForSeconds = 10f;

  protected override void OnSmashedLocal(Collider[] colliders)
  {
    base.OnSmashedLocal(colliders);

    foreach (var collider in colliders)
    {
      // No set is kept here, so an ISleepable with several colliders in range is called once per
      // collider.
      var sleepables = collider.GetComponentsInParent<ISleepable>();
      foreach (var sleepable in sleepables)
      {
        sleepable.ServerSleep(this.effectLastForSeconds);
      }
    }
  }

  protected override void OnSmashedLocal(List<CharacterCustomize> affectedCharacters)
  {
    foreach (var characterCustomize in affectedCharacters)
    {
      NetworkCoroutine.Instance.StartCoroutine(AddComponent(characterCustomize));
    }
  }

  IEnumerator AddComponent(CharacterCustomize characterCustomize)
  {
    yield return MakeSureThereIsNoInstances<WizardEffectMakePlayerSleep>(characterCustomize);

    if (characterCustomize)
    {
      var bigNose = characterCustomize.gameObject.AddComponent<WizardEffectMakePlayerSleep>();
      if (bigNose)
      {
        bigNose.effectLastForSeconds = this.effectLastForSeconds;
        bigNose.npcSleepingParticlePrefab = this.npcSleepingParticlePrefab;
      }
    }
  }
}
