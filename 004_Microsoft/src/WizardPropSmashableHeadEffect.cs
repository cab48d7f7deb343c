/*
 * Scales the heads of characters near a smash by adding a head adjustment effect that carries the
 * target scale, the time to change it, the duration and the two oneshot sounds.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class WizardPropSmashableHeadEffect : WizardPropSmashable
{
  [SerializeField] [Tooltip("The head scale")] private float headTargetScale = 1f;
  [SerializeField] [Tooltip("The amount of time it takes to change the current head scale to the target one")] private float headChangeSeconds = 0.5f;
  [SerializeField] [Tooltip("How long the effect lasts for")] private float effectLastForSeconds = 10f;
  [SerializeField, EventRef, Tooltip("A oneshot sound for when the head is changing to the target scale")] private string headChangedOneshot;
  [SerializeField, EventRef, Tooltip("A oneshot sound for when the head is changing back to default")] private string headRevertedOneshot;

  protected override void OnSmashedLocal(List<CharacterCustomize> affectedCharacters)
  {
    foreach (var characterCustomize in affectedCharacters)
    {
      // Each character gets its own coroutine on NetworkCoroutine, since this prop is inactive by
      // the time the RPC handler calls this method.
      NetworkCoroutine.Instance.StartCoroutine(AddComponent(characterCustomize));
    }
  }

  IEnumerator AddComponent(CharacterCustomize characterCustomize)
  {
    // Waits until every previous head adjustment on the character is destroyed, one per frame, so
    // the character never holds two at once.
    yield return MakeSureThereIsNoInstances<WizardEffectCharacterHeadAdjustment>(characterCustomize);

    if (characterCustomize)
    {
      var bigNose = characterCustomize.gameObject.AddComponent<WizardEffectCharacterHeadAdjustment>();
      if (bigNose)
      {
        bigNose.headTargetScale = this.headTargetScale;
        bigNose.headChangeSeconds = this.headChangeSeconds;
        bigNose.effectLastForSeconds = this.effectLastForSeconds;
        bigNose.headChangedOneshot = this.headChangedOneshot;
        bigNose.headRevertedOneshot = this.headRevertedOneshot;
      }
    }
  }
}
