/*
 * Holds per-vehicle taxi job state and the job progress message, which is serialized as two
 * integers.
 */
using UnityEngine;
using UnityEngine.Localization;
using HawkNetworking;

public class TaxiJobPlayerVehicle
{
    public TaxiJobPickup activePickup;
    public TaxiJobDropoff activeDropoff;
    public PlayerController playerController;
    public TaxiJobDropoff previousDropoff;
}

public class TaxiJobInformation : IHawkMessage
{
    public int deliveredCount;
    public int earnt;

    /// <summary>
    /// Fields are read in the same order Serialize writes them: delivered count, then earnings.
    /// </summary>
    public void Deserialize(HawkNetReader reader)
    {
        deliveredCount = reader.ReadInt32();
        earnt          = reader.ReadInt32();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(deliveredCount);
        writer.Write(earnt);
    }
}
