/*
 * Pairs a colour asset with a sprite for one ice cream ingredient.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "IceCreamData", menuName = "ScriptableObjects/Job/Ice Cream Job/IceCreamData", order = 1)]
public class IceCreamScriptableObject : ScriptableObject
{
    [SerializeField]
    private ColorScriptableObject colorData;

    [SerializeField]
    private Sprite sprite;

    /// <summary>
    /// Returns the default Color, with all channels zero, when no colour asset is assigned.
    /// </summary>
    public Color GetColor()
    {
        if (!colorData)
        {
            return default;
        }
        return colorData.GetColor();
    }

    public Sprite GetSprite()
    {
        return sprite;
    }
}
