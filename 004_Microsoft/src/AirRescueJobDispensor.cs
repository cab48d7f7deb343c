/// <summary>
/// Reuses the hospital dispensor unchanged, including its clothing reward.
/// </summary>
public class AirRescueJobDispensor : HospitalJobDispensor
{
    // Use all base class
}
