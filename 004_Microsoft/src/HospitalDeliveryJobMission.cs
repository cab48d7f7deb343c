/*
 * A delivery job that also requires a JobMissionTimer on the same object.
 */
using UnityEngine;

[RequireComponent(typeof(JobMissionTimer))]
public class HospitalDeliveryJobMission : DeliveryJobMission
{
}
