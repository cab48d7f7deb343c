using System.Collections.Generic;
using HawkNetworking;

/// <summary>
/// The items still to be delivered, sent as their network ids (a one-byte count first). Ids that
/// do not resolve on the receiver are skipped.
/// </summary>
public class DeliveryJobInformation : IHawkMessage
{
    public List<HawkNetworkBehaviour> deliveryItems = new List<HawkNetworkBehaviour>();

    public void Deserialize(HawkNetReader reader)
    {
        byte count = reader.ReadByte();
        deliveryItems.Clear();
        for (int i = 0; i < count; i++)
        {
            HawkNetworkBehaviour networkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
            if (networkBehaviour)
            {
                deliveryItems.Add(networkBehaviour);
            }
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        int count = 0;
        for (int i = 0; i < deliveryItems.Count; i++)
        {
            if (deliveryItems[i] && deliveryItems[i].networkObject != null)
            {
                count++;
            }
        }

        writer.Write((byte)count);
        for (int i = 0; i < deliveryItems.Count; i++)
        {
            if (deliveryItems[i] && deliveryItems[i].networkObject != null)
            {
                writer.Write(deliveryItems[i].networkObject.GetNetworkID());
            }
        }
    }
}
