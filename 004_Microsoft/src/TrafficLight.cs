/*
 * Runs a networked traffic light that shows one of three lamp colours and can be knocked over into
 * a loose physics prop. The server picks the colour. Each Show method swaps the shared materials
 * on the three renderers, and on the server it sends the same change to the other peers by an
 * unreliable RPC whose handler calls that same Show method. Collisions and explosions lead into
 * Break, which on the server spawns a dynamic prop carrying the impact velocity, hides this object
 * and sends a buffered break RPC so that peers joining later also hide it. Visibility also follows
 * the world chunk the light stands in, through callbacks added in NetworkStart and removed in
 * OnDestroy.
 */
using HawkNetworking;
using System;
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
[RequireComponent(typeof(StaticObject))]
public class TrafficLight : HawkNetworkSubBehaviour, IVehicleDamageOverride, IDestructable, IExplode, ModWobblyLife.IModExplode
{
    /// <summary>
    /// The smallest impact that breaks the light, measured as relative speed times the other body's
    /// mass. For example, a 20 kg body at 3 m/s gives 60 and breaks it, while a 1000 kg body at
    /// 0.04 m/s gives 40 and does not.
    /// </summary>
    private const float BreakForce = 50.0f;

    /// <summary>
    /// Seconds handed to VanishAndDestroy for the spawned broken prop.
    /// </summary>
    private const float DynamicPropDestroyTime = 10.0f;

    public enum TrafficLightState
    {
        Red,
        Yellow,
        Green,
    }

    public HawkAction onEnable = new HawkAction();

    public HawkAction onDisable = new HawkAction();

    // Network RPC's
    private byte RPC_CLIENT_SHOW_RED_LIGHT;
    /// <summary>
    /// These ids are assigned in RegisterRPCs, and they must be set before any Show or Break call
    /// sends them.
    /// </summary>
    private byte RPC_CLIENT_SHOW_YELLOW_LIGHT;
    private byte RPC_CLIENT_SHOW_GREEN_LIGHT;
    private byte RPC_CLIENT_TRAFFIC_LIGHT_BREAK;

    [SerializeField]
    private Material defaultMaterial;

    [SerializeField]
    private Material redLightMaterial;

    [SerializeField]
    private Material yellowLightMaterial;

    [SerializeField]
    private Material greenLightMaterial;

    [SerializeField]
    private MeshRenderer redLightRenderer;

    [SerializeField]
    private MeshRenderer yellowLightRenderer;

    [SerializeField]
    private MeshRenderer greenLightRenderer;

    [SerializeField]
    private GameObject trafficLightDynamicPrefab;

    [SerializeField]
    private BaseParticleInstance[] breakParticlesOneShots;

    /// <summary>
    /// Computed once in NetworkStart from the spawn position. OnDestroy uses the same value as the
    /// key to remove its callbacks, so the light is treated as staying in one chunk.
    /// </summary>
    private Vector2Int chunkPosition;

    /// <summary>
    /// The last colour shown on this peer. It starts as Red, which matches the colour the server
    /// forces in NetworkStart.
    /// </summary>
    private TrafficLightState currentLightState = TrafficLightState.Red;

    private void OnDestroy()
    {
        // The callbacks are only removed while a world manager instance still exists.
        if (UnitySingleton<WorldManager>.InstanceExists)
        {
            UnitySingleton<WorldManager>.GetRawInstance().RemoveOnSceneChunkLoadedCallback(chunkPosition, OnChunkLoaded);
            UnitySingleton<WorldManager>.GetRawInstance().RemoveOnSceneChunkUnloadedCallback(chunkPosition, OnChunkUnloaded);
        }
    }

    public void Explode(ModWobblyLife.ExplodeData data)
    {
        // The explosion force, worked out against this transform, becomes the velocity of the
        // spawned prop.
        Break(data.CalculateExplosionForce(transform));
    }

    private void OnEnable()
    {
        onEnable?.Invoke();
    }

    private void OnDisable()
    {
        onDisable?.Invoke();
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // Each client handler re-runs the matching Show method. On a client, IsServer is false, so
        // the handler does not send the RPC on again.
        RPC_CLIENT_SHOW_RED_LIGHT = networkObject.RegisterRPC(ClientShowRedLight);
        RPC_CLIENT_SHOW_YELLOW_LIGHT = networkObject.RegisterRPC(ClientShowYellowLight);
        RPC_CLIENT_SHOW_GREEN_LIGHT = networkObject.RegisterRPC(ClientShowGreenLight);
        RPC_CLIENT_TRAFFIC_LIGHT_BREAK = networkObject.RegisterRPC(ClientTrafficLightBreak);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Only the server forces red at start. Clients get their colour from the RPCs.
        if (networkObject.IsServer())
        {
            ShowRedLight();
        }

        chunkPosition = WorldManager.WorldToChunkSpace(transform.position);

        if (WorldManager.Instance)
        {
            // The chunk's current state is applied before subscribing, so the light starts hidden
            // when its chunk is not loaded.
            if (UnitySingleton<WorldManager>.GetRawInstance().IsChunkLoaded(chunkPosition))
            {
                OnChunkLoaded(chunkPosition);
            }
            else
            {
                OnChunkUnloaded(chunkPosition);
            }

            UnitySingleton<WorldManager>.GetRawInstance().AddOnSceneChunkLoadedCallback(chunkPosition, OnChunkLoaded);
            UnitySingleton<WorldManager>.GetRawInstance().AddOnSceneChunkUnloadedCallback(chunkPosition, OnChunkUnloaded);
        }
    }

    /// <summary>
    /// Sets the current traffic light state.
    /// </summary>
    /// <param name="trafficLightState">The value of which state to set to.</param>
    public void ShowLights(TrafficLightState trafficLightState)
    {
        // A value that matches no case changes nothing.
        switch (trafficLightState)
        {
            case TrafficLightState.Red:
                ShowRedLight();
                break;
            case TrafficLightState.Yellow:
                ShowYellowLight();
                break;
            case TrafficLightState.Green:
                ShowGreenLight();
                break;
        }
    }

    public void ShowRedLight()
    {
        // Until the network object exists, a call changes nothing, not even currentLightState, so
        // early calls are dropped rather than kept for later.
        if (networkObject == null) return;

        currentLightState = TrafficLightState.Red;

        redLightRenderer.sharedMaterial = redLightMaterial;
        yellowLightRenderer.sharedMaterial = defaultMaterial;
        greenLightRenderer.sharedMaterial = defaultMaterial;

        // Others leaves out the sender. Because the send is unreliable, a lost packet leaves that
        // peer on the old colour until the next change.
        if (networkObject.IsServer())
        {
            networkObject.SendRPCUnreliable(RPC_CLIENT_SHOW_RED_LIGHT, RPCRecievers.Others);
        }
    }

    public void ShowYellowLight()
    {
        if (networkObject == null) return;

        currentLightState = TrafficLightState.Yellow;

        // Same steps as ShowRedLight, with only the yellow renderer lit.
        redLightRenderer.sharedMaterial = defaultMaterial;
        yellowLightRenderer.sharedMaterial = yellowLightMaterial;
        greenLightRenderer.sharedMaterial = defaultMaterial;

        if (networkObject.IsServer())
        {
            networkObject.SendRPCUnreliable(RPC_CLIENT_SHOW_YELLOW_LIGHT, RPCRecievers.Others);
        }
    }

    public void ShowGreenLight()
    {
        if (networkObject == null) return;

        currentLightState = TrafficLightState.Green;

        redLightRenderer.sharedMaterial = defaultMaterial;
        yellowLightRenderer.sharedMaterial = defaultMaterial;
        // Same steps as ShowRedLight, with only the green renderer lit.
        greenLightRenderer.sharedMaterial = greenLightMaterial;

        if (networkObject.IsServer())
        {
            networkObject.SendRPCUnreliable(RPC_CLIENT_SHOW_GREEN_LIGHT, RPCRecievers.Others);
        }
    }

    private void Break(Vector3 velocity)
    {
        // Clients never break the light themselves; they wait for the break RPC.
        if (!networkObject.IsServer()) return;

        // A light that is already broken, or hidden by an unloaded chunk, is inactive, so repeated
        // hits do not spawn a second prop.
        if (!gameObject.activeSelf) return;

        if (trafficLightDynamicPrefab)
        {
            // The prop spawns one physics step ahead along the velocity. For example, a velocity
            // of (0,0,10) with a fixedDeltaTime of 0.02 places it 0.2 units forward.
            NetworkPrefab.SpawnNetworkPrefab(trafficLightDynamicPrefab, (networkLampDynamic) =>
            {
                if (networkLampDynamic != null)
                {
                    var rb = networkLampDynamic.GetComponent<Rigidbody>();

                    if (rb)
                    {
                        rb.velocity = velocity;
                    }

                    VanishComponent.VanishAndDestroy(networkLampDynamic.gameObject, DynamicPropDestroyTime);

                    // The light is hidden only inside the spawn callback, so if the prop fails to
                    // spawn, the light stays standing.
                    OnBrake();
                    gameObject.SetActive(false);

                    // The values after the receivers line up with what ClientTrafficLightBreak
                    // reads, in order: false, then true, then the prop's network id. Because the
                    // send is buffered, peers that join later get it until OnChunkUnloaded clears
                    // it.
                    networkObject.SendRPC(RPC_CLIENT_TRAFFIC_LIGHT_BREAK, true, RPCRecievers.AllBuffered, false, true, networkLampDynamic.networkObject.GetNetworkID());
                }
            }, transform.position + velocity * Time.fixedDeltaTime, transform.rotation, null, true, true, false, true);
        }
    }

    private void OnBrake()
    {
        // Plays each one-shot break effect; a null array plays nothing.
        if (breakParticlesOneShots != null)
        {
            for (int i = 0; i < breakParticlesOneShots.Length; i++)
            {
                breakParticlesOneShots[i].PopPlayPush();
            }
        }
    }

    public void OnTrafficLightCollisionEnter(CollisionEvent collisionEvent, Collision collision)
    {
        if (networkObject == null) return;

        if (!networkObject.IsServer()) return;

        // Contacts without a rigidbody, such as static geometry, can neither break the light nor
        // reach the vehicle call below.
        if (!collision.rigidbody) return;

        float force = collision.relativeVelocity.magnitude * collision.rigidbody.mass;

        PlayerVehicleMovement vehicle = collision.gameObject.GetComponentInChildren<PlayerVehicleMovement>();

        if (vehicle)
        {
            // This runs for any vehicle contact, even one below BreakForce, and before the break
            // check.
            vehicle.ApplyPreviousVelocity();
        }

        if (force >= BreakForce)
        {
            // The prop takes the other body's own velocity, not the relative velocity used for the
            // force.
            Break(collision.rigidbody.velocity);
        }
    }

    /// <summary>
    /// RPC method which is called to enable the current light.
    /// </summary>
    private void ClientShowRedLight(HawkNetReader reader, HawkRPCInfo info)
    {
        ShowRedLight();
    }

    /// <summary>
    /// RPC method which is called to enable the current light.
    /// </summary>
    private void ClientShowYellowLight(HawkNetReader reader, HawkRPCInfo info)
    {
        ShowYellowLight();
    }

    /// <summary>
    /// RPC method which is called to enable the current light.
    /// </summary>
    private void ClientShowGreenLight(HawkNetReader reader, HawkRPCInfo info)
    {
        ShowGreenLight();
    }

    private void ClientTrafficLightBreak(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads the values in the order Break wrote them.
        bool newState = reader.ReadBoolean();

        if (newState == false)
        {
            bool hasDynamicLamp = reader.ReadBoolean();

            // When a prop id is present, the light is hidden only once that prop's network object
            // is available on this peer.
            if (hasDynamicLamp == true)
            {
                var networkLampDyn = reader.ReadUInt32();

                // StartCoroutine needs an active object, so a light that is already inactive is
                // left as it is.
                if (gameObject.activeInHierarchy)
                {
                    StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkLampDyn, (networkBehaviour) =>
                    {
                        OnBrake();
                        gameObject.SetActive(false);
                    }));
                }
            }
            else
            {
                OnBrake();
                gameObject.SetActive(false);
            }
        }
        else
        {
            // A true state just turns the light back on.
            gameObject.SetActive(newState);
        }
    }

    private void OnChunkLoaded(Vector2Int chunk)
    {
        // Events for other chunks are ignored.
        if (chunk == chunkPosition)
        {
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
        }
    }

    private void OnChunkUnloaded(Vector2Int chunk)
    {
        if (chunk == chunkPosition)
        {
            if (gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }

            if (networkObject != null)
            {
                // Clearing the buffered break means peers that join while the chunk is unloaded do
                // not receive the old break, and the light shows standing again once OnChunkLoaded
                // runs.
                networkObject.ClearBuffered(RPC_CLIENT_TRAFFIC_LIGHT_BREAK);
            }
        }
    }

    public TrafficLightState GetCurrentLightState()
    {
        return currentLightState;
    }

    public Int16 GetVehicleDamageOverride()
    {
        // The value given through the vehicle damage interface is zero for this light.
        return 0;
    }
}
