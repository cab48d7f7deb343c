/// <summary>
/// Grants a reward to the local player and checks whether that reward is already unlocked.
/// </summary>
public interface IRewardLocal
{
	void RewardLocal(PlayerController localPlayerController);

	bool IsRewardAlreadyUnlocked(PlayerController localPlayerController);
}
