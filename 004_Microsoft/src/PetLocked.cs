/*
 * Exposes the inspector-assigned lockedHint sprite through a read-only getter.
 */
using UnityEngine;

public class PetLocked : MonoBehaviour
{
    [SerializeField]
    private Sprite lockedHint;

    public Sprite GetLockedHintSprite()
    {
        return lockedHint;
    }
}
