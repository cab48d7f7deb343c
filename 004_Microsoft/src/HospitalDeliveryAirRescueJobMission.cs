/// <summary>
/// A hospital delivery job with no behaviour of its own beyond HospitalDeliveryJobMission.
/// </summary>
public class HospitalDeliveryAirRescueJobMission : HospitalDeliveryJobMission
{
}
