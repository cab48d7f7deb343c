/*
 * On the server only, rolls new hat, top and bottom every 0.1 seconds; for example, if the last
 * roll was at 2.35 s, the next happens on the first frame at or after 2.45 s.
 */
using HawkNetworking;
using UnityEngine;

public class CharacterRandomClothesUpdate : MonoBehaviour
{
    const float Interval = 0.1f;

    CharacterCustomize characterCustomize;
    /// <summary>
    /// Time of the last roll. It starts at 0, so the first roll waits until Time.time reaches the
    /// interval.
    /// </summary>
    float time;

    void Awake()
    {
        characterCustomize = GetComponent <CharacterCustomize>();
    }

    void Update()
    {
        if (!HawkNetworkManager.DefaultInstance.IsServer())
        {
            return;
        }
        if (Time.time - time >= Interval)
        {
            time = Time.time;
            if (characterCustomize)
            {
                characterCustomize.RndClothing(ClothingSelectionType.Hat);
                characterCustomize.RndClothing(ClothingSelectionType.Top);
                characterCustomize.RndClothing(ClothingSelectionType.Bottom);
            }
        }
    }
}
