/// <summary>
/// Dispenses IceCreamJobMission jobs using only the behaviour inherited from JobDispensor.
/// </summary>
public class IceCreamJobDispensor : JobDispensor<IceCreamJobMission>
{
    
}
