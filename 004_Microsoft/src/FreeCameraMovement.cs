/*
 * Replicates the free camera's pose. The owner copies its gameplay camera each physics step and
 * broadcasts position and rotation at most every 0.1 seconds over unreliable RPCs, while other
 * peers smooth toward the last pose received. The first pose received snaps the transform so
 * remote peers do not glide in from the spawn point.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class FreeCameraMovement : MonoBehaviour
{
    const float ClientMovementLerp = 10.0f;
    const float SendMovementUpdateInterval = 0.1f;

    byte RPC_CLIENT_UPDATE_MOVEMENT;
    FreeCamera freeCamera;
    HawkNetworkObject networkObject;
    Vector3 clientPosition;
    Quaternion clientRotation;
    bool bRecievedInitial = false;
    float time;

    private void Awake()
    {
        freeCamera = GetComponent<FreeCamera>();
        freeCamera.networkStart.AddCallback( NetworkStart );
        freeCamera.registerRPCs.AddCallback( RegisterRPCs );
    }

    private void RegisterRPCs( HawkNetworkObject networkObject )
    {
        RPC_CLIENT_UPDATE_MOVEMENT = networkObject.RegisterRPC( ClientUpdateMovement );
    }

    private void NetworkStart( HawkNetworkObject networkObject )
    {
        this.networkObject = networkObject;
    }

    private void FixedUpdate()
    {
        if( networkObject == null ) return;

        UpdateMovement();
    }

    private void UpdateMovement()
    {
        if( networkObject.IsOwner() )
        {
            var gameplayCamera = freeCamera.GetGameplayCamera();
            if( gameplayCamera )
            {
                transform.SetPositionAndRotation( gameplayCamera.transform.position, gameplayCamera.transform.rotation );
                // time holds the last send moment, so a send happens at most once per
                // SendMovementUpdateInterval regardless of the fixed step rate.
                if( Time.time - time >= SendMovementUpdateInterval )
                {
                    time = Time.time;
                    networkObject.SendRPCUnreliable( RPC_CLIENT_UPDATE_MOVEMENT, RPCRecievers.All, (Vector3)transform.position, (Quaternion)transform.rotation );
                }
            }
        }
        else if( bRecievedInitial )
        {
            // Inside FixedUpdate Time.deltaTime is the fixed step; at 0.02 the blend factor is
            // 0.2, closing a fifth of the remaining gap each step.
            transform.position = Vector3.Lerp( transform.position, clientPosition, Time.deltaTime * ClientMovementLerp );
            transform.rotation = Quaternion.Slerp( transform.rotation, clientRotation, Time.deltaTime * ClientMovementLerp );
        }
    }

    private void ClientUpdateMovement( HawkNetReader reader, HawkRPCInfo info )
    {
        clientPosition = reader.ReadVector3();
        clientRotation = reader.ReadQuaternion();
        if( !bRecievedInitial )
        {
            transform.SetPositionAndRotation( clientPosition, clientRotation );
        }

        bRecievedInitial = true;
    }
}
