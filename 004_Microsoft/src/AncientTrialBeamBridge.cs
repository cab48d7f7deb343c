/*
 * Keeps one lit flag per beam slot, indexed by the beam type's enum value. ActivateBeam sets that
 * flag and shows the matching beam object, and once every flag is set it shows the bridge object.
 */
using UnityEngine;

/// <summary>
/// The light bridge of the trials: each side pillar lights one of its beams; once every beam is
/// lit the bridge itself appears.
/// </summary>
public class AncientTrialBeamBridge : MonoBehaviour
{
    [Tooltip("One beam per AncientTrialBridgeBeamType, in the enum's order")]
    [SerializeField] private GameObject[] beams = new GameObject[0];
    [SerializeField] private GameObject bridgeGameObject;

    private bool[] activeBeams;

    /// <summary>
    /// Hides every beam and the bridge at start and sizes the flags to the beams array, so a type
    /// with no slot can never be lit.
    /// </summary>
    private void Awake()
    {
        activeBeams = new bool[beams.Length];
        for (int i = 0; i < beams.Length; i++)
        {
            if (beams[i])
            {
                beams[i].SetActive(false);
            }
        }
        if (bridgeGameObject)
        {
            bridgeGameObject.SetActive(false);
        }
    }

    public void ActivateBeam(AncientTrialBridgeBeamType beamType)
    {
        int index = (int)beamType;
        // An out-of-range enum value, or a call before Awake has sized the flags, is ignored
        // rather than throwing.
        if (activeBeams == null || index < 0 || index >= beams.Length)
        {
            return;
        }

        activeBeams[index] = true;
        if (beams[index])
        {
            beams[index].SetActive(true);
        }

        // Lighting a beam that is already lit only re-checks; nothing here hides the bridge again.
        if (bridgeGameObject && IsAllBeamsActive())
        {
            bridgeGameObject.SetActive(true);
        }
    }

    private bool IsAllBeamsActive()
    {
        for (int i = 0; i < activeBeams.Length; i++)
        {
            if (!activeBeams[i])
            {
                return false;
            }
        }
        // With no beams configured the bridge never appears, because an empty array returns false
        // here.
        return activeBeams.Length > 0;
    }
}
