/*
 * Tracks how much eating a piece of food can take and replicates its consumption. The server
 * lowers eatHealth on each Eat call, and when it reaches zero it tells all peers who ate it and
 * destroys the object two seconds later. Each peer hides the food on that message and runs the
 * OnFoodEaten hook, which subclasses override to react to the eater.
 */
using System;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent( typeof( HawkNetworkBehaviour ) )]
public class Food : MonoBehaviour
{
    private byte RPC_CLIENT_ON_EATEN;

    public Action<Food> onFoodDestroyed;

    private HawkNetworkBehaviour networkBehaviour;
    private HawkNetworkObject networkObject;
    private float radius;
    private float eatHealth = 100.0f;

    private void Awake()
    {
        networkBehaviour = GetComponent<HawkNetworkBehaviour>();
        networkBehaviour.networkStart.AddCallback( NetworkStart );
        networkBehaviour.registerRPCs.AddCallback( RegisterRPCs );

        MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
        if( meshRenderer )
        {
            Vector3 extent = meshRenderer.bounds.extents;
            extent.y = 0.0f;
            // Radius is the horizontal half-diagonal of the renderer bounds plus a 0.3 margin, so
            // extents (0.4, 1, 0.3) give 0.5 + 0.3 = 0.8. Without a MeshRenderer it stays 0.
            this.radius = extent.magnitude + 0.3f;
        }
    }

    private void RegisterRPCs( HawkNetworkObject networkObject )
    {
        RPC_CLIENT_ON_EATEN = networkObject.RegisterRPC( ClientOnEaten );
    }

    private void NetworkStart( HawkNetworkObject networkObject )
    {
        this.networkObject = networkObject;
    }

    public void Eat( float eatPower, Animal animal )
    {
        // Only the server applies eating, and the eatHealth check stops a second RPC during the
        // two-second destroy delay.
        if( networkObject == null || networkObject.IsServer() == false || !animal || eatHealth <= 0.0f ) return;

        eatHealth -= eatPower;
        if( eatHealth <= 0.0f )
        {
            // Sends the eater's network id so each peer can look the animal up in ClientOnEaten.
            networkObject.SendRPC( RPC_CLIENT_ON_EATEN, RPCRecievers.All, animal.networkObject.GetNetworkID() );
            networkObject.Destroy( 2.0f );
        }
    }

    protected virtual void OnFoodEaten( Animal animal )
    {
    }

    private void OnDestroy()
    {
        onFoodDestroyed?.Invoke( this );
    }

    private void ClientOnEaten( HawkNetReader reader, HawkRPCInfo info )
    {
        gameObject.SetActive( false );

        Animal animal = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour( reader.ReadUInt32() ) as Animal;
        if( animal )
        {
            OnFoodEaten( animal );
        }
    }

    public HawkNetworkObject GetNetworkObject()
    {
        return networkObject;
    }

    public float GetEatRadius()
    {
        return radius;
    }
}
