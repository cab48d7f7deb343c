/*
 * Adds reactions to goals in a linked football minigame: on each onGoal call, every animal may
 * play a flourish after a random delay, and a broadcaster sound plays at this object.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;

public class FootballMinigameIceCave : MonoBehaviour
{
    [SerializeField]
    private FootballMinigame minigame;
    [SerializeField, EventRef]
    private string goalSoundOneShot = "event:/Objects/IceCave/Objects_IceCave_PenguinAnn_GoalScored_Broadcaster";
    [Range(0.0f,1.0f)]
    [SerializeField]
    private float chanceToFlourish = 0.5f;

    [SerializeField]
    private Animal[] animals;
    private void Start()
    {
        // Subscribed in Start, so goals raised before this component's Start are not heard.
        minigame.onGoal += OnGoal;
    }

    private void OnGoal(FootballMinigame.FootBallMinigameTeam minigameTeam)
    {
        // A chance of exactly zero skips the loop, so no random numbers are drawn.
        if (animals != null && chanceToFlourish != 0.0f)
        {
            for (int i = 0; i < animals.Length; ++i)
            {
                // At a chance of 1 every animal flourishes without a roll; for example, at 0.5 a
                // roll of 0.3 flourishes and 0.7 does not.
                if (chanceToFlourish == 1.0f || UnityEngine.Random.value <= chanceToFlourish)
                {
                    Animal animal = animals[i];
                    // Each animal gets its own 0 to 1 second delay, so the flourishes are
                    // staggered.
                    float delay = UnityEngine.Random.Range(0.0f, 1.0f);
                    StartCoroutine(DelayFlourish(animal, delay));
                }
            }
        }
        if (!string.IsNullOrEmpty(goalSoundOneShot))
        {
            RuntimeManager.PlayOneShot(goalSoundOneShot, transform.position);
        }
    }

    private IEnumerator DelayFlourish(Animal animal, float seconds)
    {
        float timer = Time.time;
        // Uses the <= test, so even a zero delay waits one frame before the flourish.
        while ((Time.time - timer) <= seconds)
        {
            yield return null;
        }

        // The animal may be destroyed during the delay, so it is checked again here.
        if (animal)
        {
            animal.Flourish_Internal();
        }
    }
}
