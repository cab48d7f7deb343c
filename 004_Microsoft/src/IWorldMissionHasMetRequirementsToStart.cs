/// <summary>
/// Per-mission check on whether a WorldMission's start requirements are met.
/// </summary>
public interface IWorldMissionHasMetRequirementsToStart
{
	bool HasMetRequirementsToStart(WorldMission mission);
}
