/*
 * Inspector flag stating whether this tree may be combined; IsAllowedToCombine returns it
 * unchanged.
 */
using UnityEngine;

public class WobblyTree : MonoBehaviour
{
    [SerializeField, Tooltip("Should be combined using low detail when far")]
    private bool bAllowCombining = true;

    public bool IsAllowedToCombine()
    {
        return bAllowCombining;
    }
}
