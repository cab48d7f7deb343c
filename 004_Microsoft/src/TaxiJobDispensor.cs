/*
 * Dispenser for TaxiJobMission jobs using only base JobDispensor behaviour.
 */
using UnityEngine;

public class TaxiJobDispensor : JobDispensor<TaxiJobMission>
{
}
