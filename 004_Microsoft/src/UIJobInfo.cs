/*
 * Per-player host for the job offer panel. It hides its child job info elements at Start, shows
 * one element for a dispenser with accept and decline callbacks, and remembers that element as the
 * active one.
 */
using UnityEngine;

public class UIJobInfo : UIPlayerBasedElement
{
    [SerializeField]
    UIJobInfoElement prototypeJobInfo = null;

    UIJobInfoElement activeJobInfo = null;



    protected override void Start()
    {
        base.Start();
        ForceHideAllJobInfo();
    }

    public void ShowJobInfo(JobDispensorBehaviour jobDispensor, System.Action<PlayerController> acceptJobAction, System.Action<PlayerController> declineJobAction)
    {
        // Any element that is already open is hidden first.
        HideJobInfo();

        UIJobInfoElement jobInfoToShow = null;

        if (!jobInfoToShow)
        {
            jobInfoToShow = prototypeJobInfo;
            Debug.LogWarning("ShowJobInfo doesn't have ui for " + jobDispensor.name, jobDispensor);
        }

        if (jobInfoToShow)
        {
            jobInfoToShow.Show(jobDispensor, acceptJobAction, declineJobAction);
            activeJobInfo = jobInfoToShow;
        }
    }

    /// <summary>
    /// activeJobInfo is not cleared here, so GetActiveJobInfo still returns the last shown element
    /// after it hides.
    /// </summary>
    public void HideJobInfo()
    {
        if (activeJobInfo)
        {
            activeJobInfo.Hide();
        }
    }


    void ForceHideAllJobInfo()
    {
        // Without includeInactive, only the children that are active at Start are found and
        // force-hidden.
        UIJobInfoElement[] jobInfoElements = GetComponentsInChildren<UIJobInfoElement>();
        foreach (var item in jobInfoElements)
        {
            item.ForceHide();
        }
    }

    public UIJobInfoElement GetActiveJobInfo()
    {
        return activeJobInfo;
    }
}
