/*
 * Moves a player's camera from its pose at room setup to the pose of targetTransform over
 * smoothTime seconds. The start pose and start time are tracked separately for each local player
 * index.
 */
using System;
using Rewired;
using UnityEngine;

public class CameraRoomLookAt : CameraRoom
{
    [SerializeField] private Transform targetTransform;
    [SerializeField] private float smoothTime = 1.0f;
    [SerializeField] private bool bSmooth = false;

    /// <summary>
    /// Indexed by local player id and sized to the Rewired player count on the first setup;
    /// SetupRoom must run for a player before UpdateCamera reads these arrays.
    /// </summary>
    private float[] localPlayersTimeSinceSetup;
    private Tuple<Vector3, Quaternion>[] localPlayersStart;

    public override void SetupRoom(GameplayCamera gameplayCamera)
    {
        base.SetupRoom(gameplayCamera);

        if (localPlayersTimeSinceSetup == null)
        {
            localPlayersTimeSinceSetup = new float[ReInput.players.playerCount];
        }

        if (localPlayersStart == null)
        {
            localPlayersStart = new Tuple<Vector3, Quaternion>[ReInput.players.playerCount];
        }

        int playerid = gameplayCamera.GetPlayerController().GetLocalPlayerid();
        
        localPlayersTimeSinceSetup[playerid] = Time.time;
        localPlayersStart[playerid] =
            new Tuple<Vector3, Quaternion>(gameplayCamera.transform.position, gameplayCamera.transform.rotation);
    }

    public override void UpdateCamera(GameplayCamera gameplayCamera)
    {
        int playerid = gameplayCamera.GetPlayerController().GetLocalPlayerid();
        
        float timeSinceSetup = localPlayersTimeSinceSetup[playerid];
        // Fraction of smoothTime elapsed. Lerp and Slerp clamp it to 0..1, so with smoothTime 1
        // the camera is halfway 0.5 s after setup, then rests on the target and follows it if it
        // moves.
        float lerp = (Time.time - timeSinceSetup) / smoothTime;
        
        Tuple<Vector3, Quaternion> start = localPlayersStart[playerid];
        var position = Vector3.Lerp(start.Item1, targetTransform.transform.position, lerp);
        var rotation = Quaternion.Slerp(start.Item2, targetTransform.transform.rotation, lerp);
        
        gameplayCamera.transform.SetPositionAndRotation(position, rotation);
    }
}
