/*
 * Relays beam hit changes to a bool event set in the inspector. PuzzleBeam raises it with true on
 * a hit and false when the beam leaves.
 */
using UnityEngine;
using UnityEngine.Events;

[System.Serializable]
public class PuzzleBeamHitChanged : UnityEvent<bool>
{

}

[DisallowMultipleComponent]
public class PuzzleBeamEnd : MonoBehaviour
{
    [SerializeField]
    public PuzzleBeamHitChanged onBeamHitChanged;

    public void OnBeamHitChanged(bool bHit)
    {
        this.onBeamHitChanged?.Invoke(bHit);
    }
}
