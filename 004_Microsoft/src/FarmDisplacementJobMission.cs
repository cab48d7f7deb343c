using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// Base of the farm jobs that work the ground (plowing, seeding, harvesting): it sets up the
/// job's displaced grounds through OnFarmSetup (locked outside the job, workable on it) and passes
/// the grounds' percentages to OnGroundPercentageUpdated. A job that shows its progress as the
/// worked percentage (UpdatePercentage: plowing, seeding) completes when it shows 100.
/// </summary>
public abstract class FarmDisplacementJobMission : JobMission
{
    [SerializeField]
    protected MeshGroundTextureOverride textureOverride;

    [SerializeField]
    private Sprite groundMinimapSprite;

    private const int CompletePercentage = 100;

    private readonly FarmDisplacementJobInformation jobInformation = new FarmDisplacementJobInformation();
    private MeshGroundDisplacement[] groundDisplacements = new MeshGroundDisplacement[0];

    /// <summary>
    /// Marks the job's ground on the minimap of the players on the job.
    /// </summary>
    protected MinimapIcon groundMinimapIcon;

    protected override void Awake()
    {
        base.Awake();

        groundDisplacements = GetComponentsInChildren<MeshGroundDisplacement>(true);
        for (int i = 0; i < groundDisplacements.Length; i++)
        {
            groundDisplacements[i].onMeshGroundPercentageUpdated += OnMeshGroundPercentageUpdated;
        }
    }

    /// <summary>
    /// Sets the grounds up the way they are before the job starts (not workable).
    /// </summary>
    public void FarmSetup_PreJobStart()
    {
        MeshGroundDisplacement[] grounds = GetComponentsInChildren<MeshGroundDisplacement>(true);
        for (int i = 0; i < grounds.Length; i++)
        {
            OnFarmSetup(grounds[i], false);
        }
    }

    public override void ServerJobStarted()
    {
        base.ServerJobStarted();

        for (int i = 0; i < groundDisplacements.Length; i++)
        {
            OnFarmSetup(groundDisplacements[i], true);
        }
    }

    protected override void ServerJobFinished()
    {
        base.ServerJobFinished();

        for (int i = 0; i < groundDisplacements.Length; i++)
        {
            if (groundDisplacements[i])
            {
                OnFarmSetup(groundDisplacements[i], false);
            }
        }
    }

    protected override void OnClientJobStarted(PlayerController playerController, ulong jobStartedTimeStep)
    {
        base.OnClientJobStarted(playerController, jobStartedTimeStep);

        if (!groundMinimapIcon && groundMinimapSprite && groundDisplacements.Length > 0 && groundDisplacements[0])
        {
            groundMinimapIcon = groundDisplacements[0].gameObject.GetOrAddComponent<MinimapIcon>();
            groundMinimapIcon.HideAll();
            groundMinimapIcon.SetIcon(groundMinimapSprite, MinimapCategory.ActiveJob);
        }
        if (groundMinimapIcon)
        {
            groundMinimapIcon.Show(playerController);
        }
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);

        if (groundMinimapIcon)
        {
            groundMinimapIcon.Hide(playerController);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        for (int i = 0; i < groundDisplacements.Length; i++)
        {
            if (groundDisplacements[i])
            {
                groundDisplacements[i].onMeshGroundPercentageUpdated -= OnMeshGroundPercentageUpdated;
            }
        }
    }

    /// <summary>
    /// Sets a ground up for the job (bOnJob) or for outside it.
    /// </summary>
    protected virtual void OnFarmSetup(MeshGroundDisplacement groundDisplacement, bool bOnJob)
    {
    }

    protected abstract void OnGroundPercentageUpdated(float raisedPercent, float flatternedPercent);

    /// <summary>
    /// Applies the textures, height, what may impact the ground and its bumpiness; bFill first
    /// fills the ground back to untouched.
    /// </summary>
    protected void ApplyFarm(MeshGroundDisplacement groundDisplacement, MeshGroundTextureOverride textureOverride, bool bFill, float meshHeight, MeshGroundAllowed allowed, MeshGroundImpactorType specificAllowed, bool bBumpy, float bumpyNess)
    {
        if (!groundDisplacement)
        {
            return;
        }

        groundDisplacement.SetTextures(textureOverride);
        groundDisplacement.SetMeshHeight(meshHeight);
        groundDisplacement.SetAllowed(allowed);
        groundDisplacement.SetSpecificAllowed(specificAllowed);
        groundDisplacement.SetBumpy(bBumpy, bumpyNess, true);
        if (bFill)
        {
            groundDisplacement.Fill(true);
        }
    }

    /// <summary>
    /// Shows the percentage through the text to every local player on the job; on the server the
    /// job completes once the ground is worked to 100 percent.
    /// </summary>
    protected void UpdatePercentage(LocalizedString percentageText, int percentage)
    {
        if (objective && percentageText != null)
        {
            for (int i = 0; i < localControllersOnJob.Count; i++)
            {
                if (localControllersOnJob[i])
                {
                    objective.SetJobObjective(percentageText.GetLocalizedString(percentage), localControllersOnJob[i]);
                }
            }
        }

        if (percentage >= CompletePercentage && networkObject != null && networkObject.IsServer() && IsJobStarted())
        {
            ServerJobCompleted();
        }
    }

    private void OnMeshGroundPercentageUpdated(float raisedPercent, float flatternedPercent)
    {
        OnGroundPercentageUpdated(raisedPercent, flatternedPercent);

        jobInformation.flattenedPercent = flatternedPercent;
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }
}
