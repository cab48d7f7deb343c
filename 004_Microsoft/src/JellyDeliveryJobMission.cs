/// <summary>
/// A delivery job that adds nothing to DeliveryJobMission's behaviour.
/// </summary>
public class JellyDeliveryJobMission : DeliveryJobMission
{
}
