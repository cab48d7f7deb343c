/*
 * Base for components that react when a museum mission has found a configured set of artifacts. It
 * registers with the mission manager to hear when museum missions start. It subscribes one
 * found-changed callback per parsable artifact GUID on the current museum mission. It recomputes
 * completion whenever one of those artifacts changes and passes the result to the subclass through
 * OnComplete. Subscriptions are dropped when a new museum mission starts and when the object is
 * destroyed.
 */
using UnityEngine;

public abstract class MissionMuseumRequiredBase : MonoBehaviour
{
    /// <summary>
    /// Strings are parsed as GUIDs each time they are used; an entry that fails to parse is skipped
    /// for subscriptions, unsubscriptions and the completion check alike.
    /// </summary>
    [SerializeField]
    [MuseumArtifact]
    protected string[] requiredArtifactsGUIDs;

    protected WorldMissionManager missionManager;
    protected WorldMissionMuseum museumMission;
    protected bool bCompleted;

    /// <summary>
    /// Kept in a field so the delegate that was added can be handed back to
    /// RemoveFoundChangedCallback later.
    /// </summary>
    private System.Action<System.Guid, bool, bool> onFoundChangedCallback;

    protected abstract void OnComplete(bool bComplete, bool bPreviouslyCompleted);

    protected virtual void Start()
    {
        // Created before the subscriptions below, which all pass this field.
        onFoundChangedCallback = new System.Action<System.Guid, bool, bool>(OnFoundChangedCallback);

        missionManager = UnitySingleton<WorldMissionManager>.Instance;
        if (missionManager)
        {
            missionManager.AddStartCallback<WorldMissionMuseum>(OnMissionStarted);

            museumMission = missionManager.GetFirstActiveMissionByType<WorldMissionMuseum>();
            if (museumMission)
            {
                for (int i = 0; i < requiredArtifactsGUIDs.Length; ++i)
                {
                    if (System.Guid.TryParse(requiredArtifactsGUIDs[i], out System.Guid requiredArtifactGUID))
                    {
                        museumMission.AddFoundChangedCallback(requiredArtifactGUID, onFoundChangedCallback);
                    }
                }
            }

            // Runs once at start so the subclass gets an initial state even if no found event ever
            // fires; with no active museum mission Check reports all found.
            Check(true);
        }
    }

    protected virtual void OnMissionStarted(WorldMission mission)
    {
        // Unsubscribes from the previous museum mission before switching, so callbacks from an old
        // mission stop reaching this component.
        MuseumMissionClearUp();

        museumMission = mission as WorldMissionMuseum;
        if (museumMission)
        {
            for (int i = 0; i < requiredArtifactsGUIDs.Length; ++i)
            {
                if (System.Guid.TryParse(requiredArtifactsGUIDs[i], out System.Guid requiredArtifactGUID))
                {
                    museumMission.AddFoundChangedCallback(requiredArtifactGUID, onFoundChangedCallback);
                }
            }
        }

        Check(true);
    }

    private void Check(bool bPreviouslyCompleted)
    {
        // Starts true, so an empty GUID list, no museum mission, or only unparsable entries all
        // count as complete. The loop stops at the first artifact not yet found: with GUIDs A and
        // B and only A found, the result is false.
        bool bAllFound = true;

        if (museumMission)
        {
            for (int i = 0; i < requiredArtifactsGUIDs.Length; ++i)
            {
                if (System.Guid.TryParse(requiredArtifactsGUIDs[i], out System.Guid requiredArtifactGUID))
                {
                    if (!museumMission.HasFound(requiredArtifactGUID))
                    {
                        bAllFound = false;

                        break;
                    }
                }
            }
        }

        bCompleted = bAllFound;

        OnComplete(bAllFound, bPreviouslyCompleted);
    }

    protected virtual void MuseumMissionClearUp()
    {
        if (museumMission)
        {
            for (int i = 0; i < requiredArtifactsGUIDs.Length; ++i)
            {
                if (System.Guid.TryParse(requiredArtifactsGUIDs[i], out System.Guid requiredArtifactGUID))
                {
                    museumMission.RemoveFoundChangedCallback(requiredArtifactGUID, onFoundChangedCallback);
                }
            }
        }

        museumMission = null;
    }

    protected virtual void OnDestroy()
    {
        if (missionManager)
        {
            missionManager.RemoveStartCallback<WorldMissionMuseum>(OnMissionStarted);
        }

        MuseumMissionClearUp();
    }

    /// <summary>
    /// The GUID and found flag are not used; every change re-runs the full check over all required
    /// artifacts, passing on the caller's previously-completed flag.
    /// </summary>
    private void OnFoundChangedCallback(System.Guid guid, bool bFound, bool bPreviouslyCompleted)
    {
        Check(bPreviouslyCompleted);
    }

    protected virtual void OnDrawGizmosSelected()
    {
    }
}
