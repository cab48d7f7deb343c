/*
 * Concrete race dispenser that adds nothing to RaceJobDispensor.
 */
using UnityEngine;

public class RaceAirJobDispensor : RaceJobDispensor
{
}
