/*
 * Tags a food object as a cauldron ingredient and supplies the liquid colour it adds.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class DreamKitchenCauldronProp : MonoBehaviour
{
    [SerializeField]
    private Color color;

    public Color GetColor()
    {
        return color;
    }
}
