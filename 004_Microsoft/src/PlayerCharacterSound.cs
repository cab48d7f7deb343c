/*
 * Plays the player character's FMOD sounds and relays them between peers. PlayerCharacter
 * callbacks drive setup: RegisterRPCs assigns the RPC ids, NetworkStart stores the network object
 * and calls LoadSounds, and Start hooks the foot-step and server knockout events. Gameplay sounds
 * enter through PlayEvent, which plays them locally and, on the server only, sends a byte-coded
 * event to the other peers or to the owner. Receiving clients replay the event through PlayEvent.
 * Impacts and farts use their own RPCs, which carry a float, or a float and a bool. PlayEvent,
 * PlayFart and SetLocalVelocity do nothing until NetworkStart has set networkObject.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerCharacterSound : MonoBehaviour
{
    /// <summary>
    /// RPC ids are filled in by RegisterRPCs from the network object's RegisterRPC.
    /// </summary>
    private byte RPC_CLIENT_PLAYERCHARACTER_SOUND_EVENT;
    private byte RPC_CLIENT_PLAYERCHARACTER_FART;
    private byte RPC_CLIENT_PLAYERCHARACTER_IMPACT_VELOCITY;

    /// <summary>
    /// Minimum number of seconds between two footstep sounds on this peer, shared by both feet. For
    /// example, a right step 0.15 s after a left step is dropped, because 0.15 is less than 0.2.
    /// </summary>
    private const float FootStepSoundCooldown = 0.2f;

    /// <summary>
    /// Sent over the network as a byte, so the order of the values must be the same on every peer.
    /// </summary>
    public enum PlayerSoundEvent : byte
    {
        LGrab,
        RGrab,
        Jump,
        LStep,
        RStep,
        Landed,
        Knockout
    }

    [Header("General")]
    [EventRef]
    [SerializeField] string playerGrabSound = "event:/Player/Player_Grab";
    [EventRef]
    [SerializeField] string playerImpactSound = "event:/Player/Player_Impacts";
    [EventRef]
    [SerializeField] string playerJumpSound = "event:/Player/Player_Jump";
    [EventRef]
    [SerializeField] string playerFallingSound = "event:/Player/Player_2D_Falling";
    [EventRef]
    [SerializeField] string playerFartSound = "event:/Objects/Objects_RasberryFart";
    [EventRef]
    [SerializeField] string playerKnockoutSound = "event:/Player/Player_KnockedOut";

    [Header("Footsteps")]
    [EventRef]
    [SerializeField] string playerStepSound = "event:/Player/Player_Footstep";

    [Header("Landed")]
    [EventRef]
    [SerializeField] string playerLandedSound = "event:/Player/Player_Land";

    public delegate void OnPlayOneShot(PlayerSoundEvent playerSoundEvent);
    /// <summary>
    /// Invoked at the end of PlayOneShot_Internal for each event that passes the enabled check.
    /// </summary>
    public OnPlayOneShot onPlayOneShot;

    /// <summary>
    /// Called with the newly created instance before start() and release(), so listeners can still
    /// set parameters on it.
    /// </summary>
    public System.Action<EventInstance> onPlayStepOneShot;
    public System.Action<EventInstance> onPlayLandedOneStep;

    /// <summary>
    /// Cached in LoadSounds; an id keeps its default value if its event description is invalid.
    /// </summary>
    private PARAMETER_ID playerStepSound_FootstepSurface;
    private PARAMETER_ID playerLandedSound_FootstepSurface;

    private PlayerCharacter playerCharacter;
    private PlayerCharacterMovement playerCharacterMovement;
    private PlayerBody playerBody;
    private RagdollFoot leftFoot;
    private RagdollFoot rightFoot;

    private float footstepLastTime;

    private HawkNetworkObject networkObject;

    private EventInstance playerFallingInstance;
    private PARAMETER_ID playerFallingInstance_Velocity_Y;

    private PARAMETER_ID playerImpact_ImpactVelocity;

    /// <summary>
    /// Gate for PlayImpact, toggled through SetAllowImpactSound. It also applies to impacts
    /// received from the server.
    /// </summary>
    private bool bAllowImpactSound = true;

    /// <summary>
    /// Needs a PlayerCharacter on the same GameObject, because the callbacks are added without a
    /// null check.
    /// </summary>
    private void Awake()
    {
        playerCharacter = GetComponent<PlayerCharacter>();
        playerCharacter.networkStart.AddCallback(NetworkStart);
        playerCharacter.registerRPCs.AddCallback(RegisterRPCs);

        playerBody = GetComponentInChildren<PlayerBody>();
    }

    private void Start()
    {
        if (playerCharacter)
        {
            leftFoot = playerBody.GetLeftFoot();
            rightFoot = playerBody.GetRightFoot();
            // Step handlers are attached only when both feet exist.
            if (leftFoot && rightFoot)
            {
                leftFoot.onFootStep += OnLeftFootStep;
                rightFoot.onFootStep += OnRightFootStep;
            }

            playerCharacterMovement = playerCharacter.GetPlayerCharacterMovement();

            var ragdollController = playerCharacter.GetRagdollController();
            if (ragdollController)
            {
                // On the server, PlayEvent plays the knockout sound and forwards it to the others.
                ragdollController.onServerKnockout += () =>
                {
                    PlayEvent(PlayerSoundEvent.Knockout, false);
                };
            }
        }
    }

    /// <summary>
    /// Sounds are loaded only at this point, and until then networkObject is null, so the entry
    /// points that check it return early.
    /// </summary>
    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;

        LoadSounds();
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_PLAYERCHARACTER_SOUND_EVENT = networkObject.RegisterRPC(ClientSoundEvent);
        RPC_CLIENT_PLAYERCHARACTER_FART = networkObject.RegisterRPC(ClientFartEvent);
        RPC_CLIENT_PLAYERCHARACTER_IMPACT_VELOCITY = networkObject.RegisterRPC(ClientImpactVelocity);
    }

    /// <summary>
    /// Creates and starts the falling instance, which follows the body's transform and rigidbody,
    /// and caches the parameter ids for the step, landed and impact events. Each cache step is
    /// skipped when its event is invalid.
    /// </summary>
    private void LoadSounds()
    {
        if (!playerBody)
            return;

        playerFallingInstance = RuntimeManager.CreateInstance(playerFallingSound);
        if (playerFallingInstance.isValid())
        {
            var eventDesc = RuntimeManager.GetEventDescription(playerFallingSound);
            eventDesc.getParameterDescriptionByName("PlayerVelocityY", out var param_Velocity_Y);
            playerFallingInstance_Velocity_Y = param_Velocity_Y.id;

            playerFallingInstance.start();

            RuntimeManager.AttachInstanceToGameObject(playerFallingInstance, playerBody.transform,
                playerBody.GetRigidbody());
        }

        var stepEventDesc = RuntimeManager.GetEventDescription(playerStepSound);
        if (stepEventDesc.isValid())
        {
            stepEventDesc.getParameterDescriptionByName("FootstepSurface", out var param_FootstepSurface);
            playerStepSound_FootstepSurface = param_FootstepSurface.id;
        }

        var landedEventDesc = RuntimeManager.GetEventDescription(playerLandedSound);
        if (landedEventDesc.isValid())
        {
            landedEventDesc.getParameterDescriptionByName("FootstepSurface", out var param_FootstepSurface);
            playerLandedSound_FootstepSurface = param_FootstepSurface.id;
        }

        var playerImpactEventDesc = RuntimeManager.GetEventDescription(playerImpactSound);
        if (playerImpactEventDesc.isValid())
        {
            playerImpactEventDesc.getParameterDescriptionByName("ImpactVelocity",
                out var param_ImpactVelocityMagnitude);
            playerImpact_ImpactVelocity = param_ImpactVelocityMagnitude.id;
        }
    }

    /// <summary>
    /// Feeds the y component of the velocity into the falling sound. Non-owners return without
    /// touching it, so their instance keeps its last parameter value.
    /// </summary>
    public void SetLocalVelocity(Vector3 localVelocity)
    {
        if (!playerFallingInstance.isValid())
            return;

        if (networkObject is null)
            return;

        // Only the owner syncs
        if (networkObject.IsOwner())
        {
            playerFallingInstance.setParameterByID(playerFallingInstance_Velocity_Y, localVelocity.y);
        }
    }

    /// <summary>
    /// Example cases. An owner-only event on the server's own character plays locally and sends
    /// nothing. An owner-only event on a character the server does not own skips local play and is
    /// sent to the owner. A normal event plays locally and, on the server, is sent to Others. On a
    /// client, the call only plays locally.
    /// </summary>
    public void PlayEvent(PlayerSoundEvent playerSoundEvent, bool bOwnerOnly = false, bool bReliable = true)
    {
        if (!playerBody)
            return;

        if (networkObject is null)
            return;

        // Play locally first
        if (!bOwnerOnly || networkObject.IsOwner())
        {
            PlayOneShot_Internal(playerSoundEvent);
        }

        // Then tell everyone else to play the sound
        if (networkObject.IsServer())
        {
            // Early exit, we already invoked PlayOneShot_Internal
            if (networkObject.IsOwner() && bOwnerOnly)
                return;

            PlayOneShotNetworked_Internal(playerSoundEvent, bOwnerOnly, bReliable);
        }
    }

    /// <summary>
    /// Returns before both playing and notifying when the component is disabled. Both grab events
    /// use the same sound.
    /// </summary>
    private void PlayOneShot_Internal(PlayerSoundEvent playerSoundEvent)
    {
        if (!enabled)
            return;

        switch (playerSoundEvent)
        {
            case PlayerSoundEvent.LGrab:
                RuntimeManager.PlayOneShotAttached(playerGrabSound, playerBody.gameObject);
                break;
            case PlayerSoundEvent.RGrab:
                RuntimeManager.PlayOneShotAttached(playerGrabSound, playerBody.gameObject);
                break;
            case PlayerSoundEvent.Jump:
                RuntimeManager.PlayOneShotAttached(playerJumpSound, playerBody.gameObject);
                break;
            case PlayerSoundEvent.Knockout:
                RuntimeManager.PlayOneShotAttached(playerKnockoutSound, playerBody.gameObject);
                break;
            case PlayerSoundEvent.LStep:
            case PlayerSoundEvent.RStep:
                PlayStepOneShot(playerSoundEvent);
                break;
            case PlayerSoundEvent.Landed:
                PlayLandedOneStep();
                break;
        }

        // Listeners are notified even when a step or landing was dropped by the cooldown or
        // because a foot was missing.
        onPlayOneShot?.Invoke(playerSoundEvent);
    }

    /// <summary>
    /// The landing surface is read from the left foot only, and water overrides it. The enum is
    /// cast to byte and used as the FootstepSurface parameter value.
    /// </summary>
    private void PlayLandedOneStep()
    {
        if (!leftFoot || !playerBody)
            return;

        var wobblySurface = leftFoot.GetCurrentWobblySurfaceMaterial();
        if (playerCharacterMovement && playerCharacterMovement.IsInWater())
            wobblySurface = WobblySurface.Water;

        var instance = RuntimeManager.CreateInstance(playerLandedSound);

        instance.setParameterByID(playerLandedSound_FootstepSurface, (byte)wobblySurface);

        RuntimeManager.AttachInstanceToGameObject(instance, playerBody.transform,
            playerBody.GetRigidbody());

        onPlayLandedOneStep?.Invoke(instance);

        // Calling release after start lets FMOD free the instance once it has finished playing.
        instance.start();
        instance.release();
    }

    /// <summary>
    /// Plays at the given ImpactVelocity. On the server it also forwards the value unreliably to
    /// the others, whose ClientImpactVelocity calls back here with IsServer false, so the value is
    /// not sent again.
    /// </summary>
    public void PlayImpact(float impact)
    {
        if (!bAllowImpactSound)
            return;

        var instance = RuntimeManager.CreateInstance(playerImpactSound);
        instance.setParameterByID(playerImpact_ImpactVelocity, impact);
        RuntimeManager.AttachInstanceToGameObject(instance, playerBody.transform,
            playerBody.GetRigidbody());

        instance.start();
        instance.release();

        if (networkObject is not null && networkObject.IsServer())
        {
            networkObject.SendRPCUnreliable(RPC_CLIENT_PLAYERCHARACTER_IMPACT_VELOCITY, RPCRecievers.Others,
                impact);
        }
    }

    /// <summary>
    /// The reliable RPC goes to the others before the sound plays locally. Passing bNetworked as
    /// false keeps the sound local. Unlike PlayEvent, there is no server check here.
    /// </summary>
    public void PlayFart(float pitch, bool bEcho, bool bNetworked = true)
    {
        if (networkObject is null)
            return;

        if (bNetworked)
        {
            networkObject.SendRPC(RPC_CLIENT_PLAYERCHARACTER_FART, RPCRecievers.Others, pitch, bEcho);
        }

        PlayFartInternal(pitch, bEcho);
    }

    private void PlayFartInternal(float pitch, bool bEcho)
    {
        var instance = RuntimeManager.CreateInstance(playerFartSound);
        if (instance.isValid())
        {
            // The bool becomes 1 or 0 for the Echo parameter.
            instance.setParameterByName("Echo", System.Convert.ToSingle(bEcho));
            RuntimeManager.AttachInstanceToGameObject(instance, playerBody.transform,
                playerBody.GetRigidbody());

            instance.setPitch(pitch);

            instance.start();
            instance.release();
        }
    }

    /// <summary>
    /// Chooses the surface in this order: water first, then the stepping foot's material, with
    /// General as the default. Then it creates, attaches, notifies, starts and releases the
    /// instance.
    /// </summary>
    private void PlayStepOneShot(PlayerSoundEvent playerSoundEvent)
    {
        if (!leftFoot || !rightFoot || !playerBody)
            return;

        // Example: with a last step at 3.0 s, a step at 3.1 s returns, while a step at 3.25 s
        // plays and sets the last time to 3.25.
        if (Time.time - footstepLastTime < FootStepSoundCooldown)
        {
            return;
        }

        footstepLastTime = Time.time;

        WobblySurface wobblySurface = WobblySurface.General;
        if (playerCharacterMovement && playerCharacterMovement.IsInWater())
        {
            wobblySurface = WobblySurface.Water;
        }
        else
        {
            if (playerSoundEvent == PlayerSoundEvent.LStep)
            {
                wobblySurface = leftFoot.GetCurrentWobblySurfaceMaterial();
            }

            if (playerSoundEvent == PlayerSoundEvent.RStep)
            {
                wobblySurface = rightFoot.GetCurrentWobblySurfaceMaterial();
            }
        }

        var instance = RuntimeManager.CreateInstance(playerStepSound);

        instance.setParameterByID(playerStepSound_FootstepSurface, (byte)wobblySurface);

        RuntimeManager.AttachInstanceToGameObject(instance, playerBody.transform,
            playerBody.GetRigidbody());

        onPlayStepOneShot?.Invoke(instance);

        instance.start();
        instance.release();
    }

    /// <summary>
    /// Selects one of four sends: reliable or unreliable, to the owner alone or to Others. Every
    /// branch sends the event as a single byte.
    /// </summary>
    private void PlayOneShotNetworked_Internal(PlayerSoundEvent soundEvent, bool bOwnerOnly = false,
        bool bReliable = true)
    {
        if (bReliable)
        {
            if (bOwnerOnly)
            {
                networkObject.SendRPC(RPC_CLIENT_PLAYERCHARACTER_SOUND_EVENT,
                    networkObject.GetOwner(), (byte)soundEvent);
                return;
            }

            networkObject.SendRPC(RPC_CLIENT_PLAYERCHARACTER_SOUND_EVENT,
                RPCRecievers.Others, (byte)soundEvent);

            return;
        }

        if (bOwnerOnly)
        {
            networkObject.SendRPCUnreliable(RPC_CLIENT_PLAYERCHARACTER_SOUND_EVENT,
                networkObject.GetOwner(), (byte)soundEvent);

            return;
        }

        networkObject.SendRPCUnreliable(RPC_CLIENT_PLAYERCHARACTER_SOUND_EVENT,
            RPCRecievers.Others, (byte)soundEvent);
    }

    /// <summary>
    /// Steps are detected only on the server and only while grounded. They are sent unreliably, as
    /// the third argument is false, and clients hear them through ClientSoundEvent.
    /// </summary>
    private void OnLeftFootStep(RagdollFoot foot)
    {
        if (networkObject is null || !networkObject.IsServer())
            return;

        if (playerCharacterMovement && playerCharacterMovement.IsGrounded())
        {
            PlayEvent(PlayerSoundEvent.LStep, false, false);
        }
    }

    private void OnRightFootStep(RagdollFoot foot)
    {
        if (networkObject is null || !networkObject.IsServer())
            return;

        if (playerCharacterMovement && playerCharacterMovement.IsGrounded())
        {
            PlayEvent(PlayerSoundEvent.RStep, false, false);
        }
    }

    /// <summary>
    /// The falling instance is the only one kept alive for the component's lifetime, so it is
    /// stopped immediately and released here. One-shot instances are released as soon as they
    /// start.
    /// </summary>
    private void OnDestroy()
    {
        if (playerFallingInstance.isValid())
        {
            playerFallingInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            playerFallingInstance.release();
        }
    }

    private void ClientImpactVelocity(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already played the impact itself, so it ignores this message.
        if (networkObject.IsServer())
            return;

        float impactVelocity = reader.ReadSingle();

        PlayImpact(impactVelocity);
    }

    /// <summary>
    /// There is no server check: any fart that arrives is played.
    /// </summary>
    private void ClientFartEvent(HawkNetReader reader, HawkRPCInfo info)
    {
        float pitch = reader.ReadSingle();
        bool bEcho = reader.ReadBoolean();

        PlayFartInternal(pitch, bEcho);
    }

    private void ClientSoundEvent(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
            return;

        // The byte is cast straight back to the enum. A value outside the listed ones matches no
        // switch case and only reaches onPlayOneShot.
        var sentSoundEvent = (PlayerSoundEvent)reader.ReadByte();
        // On a client, IsServer is false, so PlayEvent plays the sound locally and does not send
        // it on again.
        PlayEvent(sentSoundEvent);
    }

    /// <summary>
    /// Looks up any named parameter on the step event. It returns a default PARAMETER_ID when the
    /// event description is invalid.
    /// </summary>
    public PARAMETER_ID GetParameterID_StepSound(string parameterName)
    {
        var stepEventDesc = RuntimeManager.GetEventDescription(playerStepSound);
        if (stepEventDesc.isValid())
        {
            stepEventDesc.getParameterDescriptionByName(parameterName, out var parameterDescription);
            return parameterDescription.id;
        }

        return new PARAMETER_ID();
    }

    /// <summary>
    /// Same lookup for the landed event, with the same default when the event description is
    /// invalid.
    /// </summary>
    public PARAMETER_ID GetParameterID_LandedSound(string parameterName)
    {
        var landedEventDesc = RuntimeManager.GetEventDescription(playerLandedSound);
        if (landedEventDesc.isValid())
        {
            landedEventDesc.getParameterDescriptionByName(parameterName, out var parameterDescription);
            return parameterDescription.id;
        }

        return new PARAMETER_ID();
    }

    public void SetAllowImpactSound(bool bAllowImpactSound)
    {
        this.bAllowImpactSound = bAllowImpactSound;
    }

    public bool IsAllowImpactSound()
    {
        return bAllowImpactSound;
    }
}
