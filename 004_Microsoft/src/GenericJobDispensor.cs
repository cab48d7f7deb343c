/// <summary>
/// A dispenser over the base JobMission type that adds nothing to JobDispensor.
/// </summary>
public class GenericJobDispensor : JobDispensor<JobMission>
{
    
}
