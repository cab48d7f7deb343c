/*
 * Starts a fart effect on every character in range of the smash, handing it this prop's particle
 * prefabs, sound, duration and the min and max wait seconds.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class WizardPropSmashableFart : WizardPropSmashable
{
  [SerializeField] private BaseParticle[] fartFXPrefabs;
  [SerializeField] [Tooltip("How long the effect lasts for")] private float effectLastForSeconds = 10f;
  [SerializeField, EventRef] private string fartSoundOneshot;
  [SerializeField] private float fartWaitMinSeconds = 0.2f;
  [SerializeField] private float fartWaitMaxSeconds = 2f;

  protected override void OnSmashedLocal(List<CharacterCustomize> affectedCharacters)
  {
    foreach (var characterCustomize in affectedCharacters)
    {
      NetworkCoroutine.Instance.StartCoroutine(AddComponent(characterCustomize));
    }
  }

  IEnumerator AddComponent(CharacterCustomize characterCustomize)
  {
    // Any existing fart effect is removed first, so a character hit again gets one fresh component
    // rather than two.
    yield return MakeSureThereIsNoInstances<WizardEffectCharacterFart>(characterCustomize);

    if (characterCustomize)
    {
      var bigNose = characterCustomize.gameObject.AddComponent<WizardEffectCharacterFart>();
      if (bigNose)
      {
        // Values are assigned after AddComponent returns, so the effect's Awake and OnEnable have
        // already run without them.
        bigNose.effectLastForSeconds = this.effectLastForSeconds;
        bigNose.fartFXPrefabs = this.fartFXPrefabs;
        bigNose.fartSoundOneshot = this.fartSoundOneshot;
        bigNose.fartWaitMinSeconds = this.fartWaitMinSeconds;
        bigNose.fartWaitMaxSeconds = this.fartWaitMaxSeconds;
      }
    }
  }
}
