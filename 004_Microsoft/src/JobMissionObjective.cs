/*
 * Drives a player's job icon and objective panel. When the job starts on a client, it sets the
 * serialized icon, resets the objective text to empty and hidden, and shows the panel; when the
 * job finishes, it hides the panel. Each setter resolves the panel through GetUIObjective and does
 * nothing if any UI piece is missing.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class JobMissionObjective : JobMissionComponent
{
    [SerializeField]
    private Sprite jobIcon;

    protected override void OnClientJobStarted(PlayerController playerController)
    {
        base.OnClientJobStarted(playerController);
        SetJobIcon(jobIcon, playerController);
        // Resets the text to empty and hidden. A subclass that calls base first, such as
        // JobMissionObjectiveText, can then set its own text.
        SetJobObjective("", playerController, false);
        ShowUI(playerController);
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);
        HideUI(playerController);
    }

    public void SetJobIcon(Sprite sprite, PlayerController playerController)
    {
        // A null sprite leaves the existing icon unchanged.
        if (!playerController || !sprite) {
            return;
        }

        UIJobComponentJobIconObjective jobIconObjective = GetUIObjective(playerController);
        if (jobIconObjective) {
            jobIconObjective.SetJobIcon(sprite);
        }
    }

    /// <summary>
    /// bVisible defaults to true, so a plain call both sets the text and shows it.
    /// </summary>
    public void SetJobObjective(string objective, PlayerController playerController, bool bVisible = true)
    {
        if (!playerController) {
            return;
        }

        UIJobComponentJobIconObjective jobIconObjective = GetUIObjective(playerController);
        if (jobIconObjective) {
            jobIconObjective.SetTextObjective(objective);
            jobIconObjective.SetTextObjectiveVisible(bVisible);
        }
    }

    public void ShowUI(PlayerController playerController)
    {
        UIJobComponentJobIconObjective jobIconObjective = GetUIObjective(playerController);
        if (jobIconObjective) {
            jobIconObjective.Show();
        }
    }

    public void HideUI(PlayerController playerController)
    {
        UIJobComponentJobIconObjective jobIconObjective = GetUIObjective(playerController);
        if (jobIconObjective) {
            jobIconObjective.Hide();
        }
    }

    /// <summary>
    /// Walks from the component canvas to the icon panel and returns null if either is missing.
    /// </summary>
    public UIJobComponentJobIconObjective GetUIObjective(PlayerController playerController)
    {
        UIJobComponentCanvas jobComponentCanvas = GetUIJobComponentCanvas(playerController);
        if (jobComponentCanvas) {
            UIJobComponentJobIconObjective jobIconObjective = jobComponentCanvas.GetJobIconObjective();
            if (jobIconObjective) {
                return jobIconObjective;
            }
        }

        return null;
    }
}
