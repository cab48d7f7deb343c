/*
 * Fakes a busy conveyor by reusing a fixed set of prop objects. At each interval the server picks
 * a random idle prop and broadcasts its index. Each receiver then places that prop at the start
 * point, activates it and moves it toward the end point every frame. On arrival the prop is hidden
 * and returned to the idle list.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class FakeRandomConveyorBelt : HawkNetworkBehaviour
{
    [SerializeField] private float pushAtInterval = 1.0f;
    [SerializeField] private GameObject[] props;
    [SerializeField] private ConveyorBeltPlatform conveyorBelt;
    [SerializeField] private Transform startTransform;
    [SerializeField] private Transform endTransform;

    [SerializeField] private bool bOverrideConveyorSpeed;
    [SerializeField] private float overrideConveyorSpeed;

    private byte RPC_CLIENT_PUT_ON_CONVERYOR_BELT;

    private List<GameObject> activeProps = new();

    private float time;

    private List<GameObject> readyProps = new();

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // All props begin idle, and the list is filled only once the network object starts.
        readyProps.AddRange(props);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PUT_ON_CONVERYOR_BELT = networkObject.RegisterRPC(ClientPutOnConveryorBelt);
    }

    private void Update()
    {
        // Iterates backward so RemoveAt does not skip the following prop.
        for (var i = activeProps.Count - 1; i >= 0; i--)
        {
            var pos = endTransform.position - activeProps[i].transform.position;
            // Speed comes from the override when set, otherwise from the belt's current speed, in
            // units per second along the line to the end point.
            if (bOverrideConveyorSpeed)
            {
                activeProps[i].transform.position += pos.normalized * overrideConveyorSpeed * Time.deltaTime;
            }
            else
            {
                activeProps[i].transform.position += pos.normalized * conveyorBelt.GetCurrentSpeed() * Time.deltaTime;
            }

            if (pos.magnitude < 0.1f)
            {
                activeProps[i].SetActive(false);
                readyProps.Add(activeProps[i]);
                activeProps.RemoveAt(i);
            }
        }

        // time starts at 0, so the first push happens once Time.time reaches pushAtInterval.
        if (networkObject != null && networkObject.IsServer() && Time.time - time >= pushAtInterval)
        {
            time = Time.time;
            if (readyProps.Count > 0)
            {
                var index = Random.Range(0, readyProps.Count);
                var go = readyProps[index];
                
                // The chosen prop's position in props is what travels over the network, packed
                // into one byte.
                var idx = 0;
                for (; idx < props.Length; idx++)
                {
                    if (props[idx] == go)
                    {
                        break;
                    }
                }

                networkObject.SendRPC(RPC_CLIENT_PUT_ON_CONVERYOR_BELT, RPCRecievers.All, (byte)idx);
            }
        }
    }

    private void ClientPutOnConveryorBelt(HawkNetReader reader, HawkRPCInfo info)
    {
        var idx = reader.ReadByte();
        
        var go = props[idx];
        if (go && startTransform)
        {
            go.transform.position = startTransform.position;
            go.SetActive(true);
            activeProps.Add(go);
            readyProps.Remove(go);
        }
    }
}
