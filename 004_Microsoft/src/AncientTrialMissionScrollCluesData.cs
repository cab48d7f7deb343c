/*
 * Per-scroll display entry that lights a renderer when its scroll is both found and delivered, and
 * plays a sound when it turns lit.
 */
using UnityEngine;

[System.Serializable]
public class AncientTrialMissionScrollCluesData
{
    [SerializeField]
    private AncientTrialsScrollChestType scrollType;
    [SerializeField]
    private Renderer renderer;
    [SerializeField]
    private Material foundMaterial;
    [SerializeField]
    private Material notFoundMaterial;
    [SerializeField]
    private bool bHideWhenNotFound;

    [SerializeField]
    [FMODUnity.EventRef]
    private string onOneshotSound = "event:/Objects/TrialsMission/Objects_Trials_CaveSymbols";

    public void UpdateFound(WorldMissionWobblyIslandAncientTrials mission, bool bOverrideComplete = false)
    {
        // A scroll that is found but not yet delivered stays unlit unless bOverrideComplete is
        // true.
        SetLit(bOverrideComplete || (mission.IsScrollFound(scrollType) && mission.IsScrollDelivered(scrollType)));
    }

    public void SetLit(bool bLit)
    {
        if(bLit)
        {
            if(renderer)
            {
                // Returns early when the found material is already showing, so the one-shot sound
                // plays only on the change to lit.
                if(renderer.sharedMaterial == foundMaterial)
                {
                    return;
                }

                renderer.sharedMaterial = foundMaterial;
                // Re-enabled here because bHideWhenNotFound may have disabled the renderer.
                renderer.enabled = true;

                if (!string.IsNullOrEmpty(onOneshotSound))
                {
                    FMODUnity.RuntimeManager.PlayOneShot(onOneshotSound, renderer.transform.position);
                }
            }
        }
        else if(renderer)
        {
            // Returns early when the unlit material is already showing, so an unchanged state does
            // nothing.
            if (renderer.sharedMaterial == notFoundMaterial)
            {
                return;
            }

            renderer.sharedMaterial = notFoundMaterial;
            if (bHideWhenNotFound)
            {
                renderer.enabled = false;
            }
        }
    }

    public AncientTrialsScrollChestType GetScrollChestType()
    {
        return scrollType;
    }
}
