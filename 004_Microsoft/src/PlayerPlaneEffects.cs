/*
 * Turns the plane's air trail renderers on and off by speed, driven by the movement component's
 * speed events. It also hooks into the plane's network start to pick up the network object. Trails
 * begin switched off.
 */
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
public class PlayerPlaneEffects : MonoBehaviour
{
    [SerializeField] private TrailRenderer[] airTrailRenderers = null;
    protected PlayerPlane playerPlane;
    protected PlayerPlaneMovement playerPlaneMovement;
    protected HawkNetworkObject networkObject;

    protected virtual void Awake()
    {
        this.playerPlane = GetComponent<PlayerPlane>();
        this.playerPlane.networkStart.AddCallback(NetworkStart);
        this.playerPlane.registerRPCs.AddCallback(RegisterRPCs);

        this.playerPlaneMovement = GetComponent<PlayerPlaneMovement>();
        if (playerPlaneMovement)
            playerPlaneMovement.onCurrentSpeedUpdated += OnCurrentSpeedUpdated;
        SetAirTrailEmitting(false);
    }

    protected virtual void RegisterRPCs(HawkNetworkObject networkObject)
    {

    }

    protected virtual void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = playerPlane.networkObject;
    }

    public virtual void OnCurrentSpeedUpdated(float currentSpeed)
    {
        // The threshold is inclusive: a speed of 20 turns trails on, and 19.9 turns them off.
        SetAirTrailEmitting(currentSpeed >= 20.0f);
    }

    protected void SetAirTrailEmitting(bool bEmitting)
    {
        if (airTrailRenderers == null || airTrailRenderers.Length == 0)
            return;

        // The first renderer stands in for all of them; if it already matches, the loop is
        // skipped, which relies on all trails being switched together.
        if (airTrailRenderers[0].emitting == bEmitting)
            return;

        foreach (TrailRenderer airTrailRenderer in airTrailRenderers)
        {
            airTrailRenderer.emitting = bEmitting;
        }
    }
}
