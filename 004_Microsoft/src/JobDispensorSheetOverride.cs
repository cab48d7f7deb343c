/*
 * Exposes one serialized sprite, set in the inspector, through GetSheetSprite.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class JobDispensorSheetOverride : MonoBehaviour
{
    [SerializeField]
    private Sprite sheetSprite;

    public Sprite GetSheetSprite()
    {
        return sheetSprite;
    }
}
