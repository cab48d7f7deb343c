/*
 * Plays vegetation impact sounds and keeps them in step over the network. A local call to Interact
 * plays an FMOD event at the given position, with the impact velocity as a parameter. On the
 * server it also sends the same data to the other connections as an unreliable message. Clients
 * receive that message through WobblyNetworkManager while enabled, decode it into a
 * HedgeInteractMessage and call the same Interact to play it locally.
 */
using FMOD;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

internal struct HedgeInteractMessage : IHawkMessage
{
    public Vector3 position;
    public float impactVelocity;
    public VegetationType vegetationType;

    /// <summary>
    /// Reads the fields in the same order Serialize writes them; the type travels as a single byte,
    /// so it round-trips only for values 0 to 255.
    /// </summary>
    public void Deserialize(HawkNetReader reader)
    {
        position = reader.ReadCompressedPosition(false);
        impactVelocity = reader.ReadSingle();
        vegetationType = (VegetationType)reader.ReadByte();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedPosition(position, false);
        writer.Write(impactVelocity);
        writer.Write((byte)vegetationType);
    }
}

/// <summary>
/// Manages all plants
/// </summary>
[DisallowMultipleComponent]
[UnitySingletonAttribute(UnitySingletonAttribute.Type.CreateOnNewGameObject, false, "", false, true)]
public class VegetationManager : UnitySingleton<VegetationManager>
{
    private const string HedgeInteractEvent = "event:/Impacts/Impacts_Hedge";
    private const string JungleFoliageEvent = "event:/Impacts/Impacts_JungleFoliage";
    private const string HedgeSnowInteractEvent = "event:/Impacts/Impacts_Hedge_Snow";

    /// <summary>
    /// Used both to filter incoming messages and to tag outgoing ones, so both sides must agree on
    /// it.
    /// </summary>
    private const byte VegetationInteractMessageId = 108;

    /// <summary>
    /// Reused for every send and receive, so no new message is built each time.
    /// </summary>
    private HedgeInteractMessage messageCache;

    private void OnEnable()
    {
        WobblyNetworkManager.onMessageRecieved += OnMessageRecieved;
    }

    private void OnDisable()
    {
        WobblyNetworkManager.onMessageRecieved -= OnMessageRecieved;
    }

    private void OnMessageRecieved(HawkConnection sender, int messageid, System.ArraySegment<byte> data)
    {
        if (messageid == VegetationInteractMessageId)
        {
            Interact(sender, messageid, data);
        }
    }

    private string GetImpactSound(VegetationType vegetationType)
    {
        switch (vegetationType)
        {
            case VegetationType.Hedge:
                return HedgeInteractEvent;
            case VegetationType.JungleFoliage:
                return JungleFoliageEvent;
            case VegetationType.Hedge_Snow:
                return HedgeSnowInteractEvent;
            default:
                return "";
        }
    }

    private void Interact(HawkConnection sender, int messageid, System.ArraySegment<byte> data)
    {
        messageCache = messageCache.Deserialize(data);
        Interact(messageCache.vegetationType, messageCache.position, messageCache.impactVelocity);
    }

    public void Interact(VegetationType vegetationType, Vector3 position, float impactVelocity)
    {
        EventInstance instance = RuntimeManager.CreateInstance(GetImpactSound(vegetationType));
        // Only a valid instance is positioned, started and released; releasing right after start
        // lets FMOD free it once playback ends.
        if (instance.isValid())
        {
            instance.set3DAttributes(position.To3DAttributes());
            instance.setParameterByName("ImpactVelocity", impactVelocity, false);
            instance.start();
            instance.release();
        }

        // Only the server forwards, so a client playing a received message does not send it on.
        if (HawkNetworkManager.DefaultInstance && HawkNetworkManager.DefaultInstance.IsServer())
        {
            messageCache.position = position;
            messageCache.impactVelocity = impactVelocity;
            messageCache.vegetationType = vegetationType;
            var segment = messageCache.SerializeNonAlloc();
            HawkNetworkManager.DefaultInstance.HawkSendMessageOthers(HawkDeliveryMethod.Unreliable, VegetationInteractMessageId, segment, null);
        }
    }
}
