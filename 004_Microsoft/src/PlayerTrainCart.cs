/*
 * Train carriage component that caches its connector and rigidbody and exposes them, along with
 * its wheel axles, through the vehicle getters. ConnectBehindConnector snaps this cart so that it
 * sits behind the given connector.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerTrainConnector))]
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(Platform))]
public class PlayerTrainCart : MonoBehaviour, IVehicle
{
    [SerializeField] private Transform[] wheelAxles;

    private PlayerTrainConnector trainConnector;
    private new Rigidbody rigidbody;

    private void Awake()
    {
        trainConnector = GetComponent<PlayerTrainConnector>();
        rigidbody = GetComponent<Rigidbody>();
    }

    private void Reset()
    {
        // Reset runs when the component is added in the editor; a StaticObject is added only if no
        // network behaviour is already present.
        if (GetComponent<HawkNetworking.HawkNetworkBehaviour>() == false)
        {
            gameObject.AddComponent<StaticObject>();
        }
    }

    public void ConnectBehindConnector(PlayerTrainConnector trainConnector)
    {
        if (!this.trainConnector || !trainConnector) return;
        this.trainConnector.ConnectBehind(trainConnector);
    }

    // Vehicle
    public Rigidbody GetRigidbody()
    {
        return rigidbody;
    }

    public PlayerTrainConnector GetTrainConnector()
    {
        return trainConnector;
    }

    public Transform[] GetWheelAxles()
    {
        return wheelAxles;
    }
}
