/*
 * An explosive barrel that arms when it touches something on explodeMask while nobody holds it,
 * and blows up after two seconds armed. Arming goes through the server, which sends the armed
 * state to every peer. Each peer then fades the barrel's colour toward explodeBarrelColor while
 * counting armedTime. Once armedTime reaches ExplodeTime, the server tells all peers to hide the
 * barrel and play its particles, then destroys the network object. A player grabbing the barrel
 * disarms it, and the colour fades back as armedTime runs down.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(DynamicObject))]
[RequireComponent(typeof(PropColour))]
[RequireComponent(typeof(WorldDynamicObject))]
[RequireComponent(typeof(GrabStat))]
public class ToxicBarrel : HawkNetworkSubBehaviour
{

    private const float RadiusCollider = 0.5f;
    private const float ExplodeTime = 2.0f;

    private const float ArmGroundCheck = 0.1f;

    [SerializeField]
    private LayerMask explodeMask;

    [SerializeField]
    private ToxicWasteParticle particle;

    [SerializeField]
    private Color explodeBarrelColor;

    private WorldDynamicObject worldDynamicObject;

    private GrabStat grabStat;

    private PropColour propColour;

    private byte RPC_CLIENT_EXPLODE;
    private byte RPC_CLIENT_ARM;

    private LayerMask defuseMask;

    private float armedTime = 0.0f;
    private bool bArmed = false;

    private bool bColourChanging = false;

    private float groundCheckTime = 0.0f;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_EXPLODE = networkObject.RegisterRPC(ClientExplode);
        RPC_CLIENT_ARM = networkObject.RegisterRPC(ClientArm);

    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        grabStat = GetComponent<GrabStat>();

        defuseMask = explodeMask;
        defuseMask |= 1 << LayerMask.NameToLayer("Ragdoll");
        defuseMask |= 1 << LayerMask.NameToLayer("OnlyRagdoll");

        defuseMask = ~defuseMask;

        worldDynamicObject = GetComponent<WorldDynamicObject>();
        propColour = GetComponent<PropColour>();

        if (grabStat)
            grabStat.onLastRelease += OnLastGrabRelease;
    }

    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);
    }

    private void OnLastGrabRelease(PlayerCharacter arg1, RagdollHandJoint arg2)
    {

        // Dropping the barrel while it already touches something produces no new collision, so
        // this overlap test over explodeMask within 0.5 units arms it instead.
        foreach (Collider collider in Physics.OverlapSphere(transform.position, RadiusCollider, explodeMask))
        {
            CheckCollider(collider);
        }

    }

    private void Update()
    {

        if (networkObject == null)
            return;

        if (bColourChanging && propColour)
        {
            // Lerp clamps its factor to the range 0 to 1, so the colour follows armedTime as a
            // fraction of ExplodeTime. Armed for 1.2 s, the barrel is 60% of the way to
            // explodeBarrelColor.
            propColour.SetPrimaryColour(Color.Lerp(propColour.GetDefaultPrimaryColor(), explodeBarrelColor, armedTime / ExplodeTime));
        }

        if (bArmed)
        {

            if (bColourChanging)
                armedTime += Time.deltaTime;

            if (networkObject.IsServer())
            {

                if (armedTime >= ExplodeTime)
                    Explode();

                // Grabs are checked only every 0.1 s, and a player holding the barrel at one of
                // these checks disarms it.
                if ((Time.time - groundCheckTime) >= ArmGroundCheck)
                {

                    groundCheckTime = Time.time;

                    if (grabStat && grabStat.IsPlayersGrabbing())
                        ServerSetArmed(false);
                }

            }

            // Once the countdown is complete, both the colour fade and the growth of armedTime
            // stop.
            if (armedTime >= ExplodeTime)
                bColourChanging = false;

        }
        else
        {

            if (bColourChanging)
            {
                
                // Disarmed, the fade runs backwards at the same rate: 1.2 s of arming takes 1.2 s
                // to fade back.
                armedTime -= Time.deltaTime;
                if (armedTime <= 0.0f)
                    bColourChanging = false;

            }

        }

    }

    private void OnCollisionEnter(Collision collision)
    {
        CheckCollider(collision.collider);
    }

    private void CheckCollider(Collider collider)
    {

        bool bInvalid = false;

        bInvalid |= collider.gameObject.GetComponentElseParent<ConveyorBeltPlatform>();
        bInvalid |= collider.gameObject.GetComponentElseParent<ToxicBarrel>();

        // Each layer becomes a single bit; an object on layer 8 gives 256, which must be set in
        // explodeMask. Conveyor platforms and other barrels never arm it, and neither does contact
        // while it is already armed or held.
        int layerMask = 1 << collider.gameObject.layer;
        if (!bInvalid && (layerMask & explodeMask) != 0x00 && !bArmed && grabStat && !grabStat.IsPlayersGrabbing())
            ServerSetArmed(true);

    }

    public void Explode()
    {

        if (networkObject == null)
            return;

        bArmed = false;

        if (networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_EXPLODE, RPCRecievers.All);
            networkObject.Destroy(1.0f);
        }

    }

    private void Explode_Internal()
    {   

        if (particle)
            particle.PlayAndDestroy();

        gameObject.SetActive(false);

    }

    private void ServerSetArmed(bool bArmed)
    {

        if (this.bArmed == bArmed)
            return;

        // On an original world object, arming only requests a replacement and sends nothing, so
        // that first contact does not arm it.
        if (worldDynamicObject && worldDynamicObject.IsOrignalObject())
        {
            worldDynamicObject.ForceReplacement();
            return;
        }

        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_ARM, RPCRecievers.All, bArmed);
        }

    }

    private void ClientExplode(HawkNetReader reader, HawkRPCInfo info)
    {
        Explode_Internal();
    }

    private void ClientArm(HawkNetReader reader, HawkRPCInfo info)
    {
        
        bool bArmedState = reader.ReadBoolean();
        if (bArmedState == bArmed)
            return;

        bArmed = bArmedState;

        bColourChanging = true;

    }

}
