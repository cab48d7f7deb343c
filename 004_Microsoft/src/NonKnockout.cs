/*
 * Empty component that marks its object through the IPlayerCharacterNonKnockout interface.
 */
using UnityEngine;

public class NonKnockout : MonoBehaviour, IPlayerCharacterNonKnockout
{
}
