/*
 * Links a beam end to every GUID component registered under setGuid. When the hit state changes,
 * it stores the state, pushes it to each IWobblySetBool on those components, toggles showOnHit,
 * and plays a one-shot sound on a hit. While enabled, it registers a callback for that GUID, so
 * components assigned later receive the last stored state.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PuzzleBeamPiller : MonoBehaviour
{
    [FMODUnity.EventRef]
    [SerializeField]
    private string oneshotOnHit = "event:/Objects/Temple/Objects_LightPuzzle_Obelisk";

    [SerializeField]
    private PuzzleBeamEnd endBeam;

    [SerializeField]
    private string setGuid;

    [SerializeField]
    private GameObject showOnHit;

    [SerializeField]
    private SoundRoomData soundRoom;

    private bool bSet;

    private void Awake()
    {
        if(this.endBeam)
        {
            this.endBeam.onBeamHitChanged.AddListener(this.OnBeamHitChanged);
        }

        if(this.showOnHit)
        {
            // showOnHit starts hidden and afterwards follows the hit state.
            this.showOnHit.SetActive(false);
        }
    }

    private void OnEnable()
    {
        if (UnitySingleton<GUIDComponentManager>.Instance)
        {
            UnitySingleton<GUIDComponentManager>.GetRawInstance().AddAssignedCallback(System.Guid.Parse(this.setGuid), this.OnAssigned);
        }
    }

    private void OnDisable()
    {
        if (UnitySingleton<GUIDComponentManager>.GetRawInstance())
        {
            UnitySingleton<GUIDComponentManager>.GetRawInstance().RemoveAssignedCallback(System.Guid.Parse(this.setGuid), this.OnAssigned);
        }
    }

    private void OnAssigned(GUIDComponent guidComponent)
    {
        Set(this.bSet);
    }

    private void OnBeamHitChanged(bool bSet)
    {
        this.bSet = bSet;

        this.Set(bSet);

        if(this.showOnHit)
        {
            this.showOnHit.SetActive(bSet);
        }

        if(bSet)
        {
            WobblySoundRoomManager.PlayOneShot(this.soundRoom, this.oneshotOnHit, this.transform.position);
        }
    }

    private void Set(bool bSet)
    {
        // Instance is used without a null check here, so the GUID manager must exist whenever a
        // hit change or an assignment arrives.
        var components = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(System.Guid.Parse(setGuid));

        if (components != null)
        {
            foreach (GUIDComponent guidComponent in components)
            {
                var setBool = guidComponent.GetComponent<IWobblySetBool>();

                if (setBool != null)
                {
                    setBool.Set(bSet);
                }
            }
        }
    }
}
