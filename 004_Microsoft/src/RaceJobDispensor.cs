/// <summary>
/// Abstract base for race dispensers, typed to hand out RaceJobMission jobs.
/// </summary>
public abstract class RaceJobDispensor : JobDispensor<RaceJobMission>
{
}
