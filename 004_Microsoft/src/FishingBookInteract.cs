/// <summary>
/// Lets a player use this book only when the base checks pass and the world mission manager finds a
/// fishing mission.
/// </summary>
public class FishingBookInteract : BookInteract
{
    protected override bool IsAllowedToInteract(PlayerController playerController)
    {
        return base.IsAllowedToInteract(playerController)
            && UnitySingleton<WorldMissionManager>.Instance.GetFirstMissionByType<WorldMissionFishing>();
    }
}
