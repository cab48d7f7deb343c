/*
 * Groups a scene object, a prefab and reward data for one quiz prize.
 */
using System;
using UnityEngine;

[Serializable]
public class QuizMasterPrize
{
    public GameObject worldInstance;
    public GameObject prefab;
    public RewardData reward;
}
