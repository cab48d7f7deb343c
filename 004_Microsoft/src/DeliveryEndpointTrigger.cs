using HawkNetworking;
using UnityEngine;

/// <summary>
/// The place a delivery job's items are brought to: on the server, anything entering the trigger
/// is handed to the delivery mission, which decides whether it was a delivery.
/// </summary>
public class DeliveryEndpointTrigger : MonoBehaviour
{
    private DeliveryJobMission deliveryMission;

    public void SetDeliveryMission(DeliveryJobMission deliveryMission)
    {
        this.deliveryMission = deliveryMission;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!deliveryMission || !other || deliveryMission.networkObject == null || !deliveryMission.networkObject.IsServer())
        {
            return;
        }

        HawkNetworkBehaviour networkBehaviour = other.gameObject.GetComponentElseParent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            deliveryMission.OnItemDelivered(networkBehaviour);
        }
    }
}
