/*
 * Networked push button driven by arm grabs. A grab records the presser, releases the hand
 * immediately and presses the button. Further grabs are refused for two seconds afterward. On the
 * server, a press also sends an RPC to the other machines, which replay ButtonPressed locally
 * without re-sending. Each machine then plays the event, animation and sound unless it is locally
 * disabled.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class TouchInteractButton : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Cooldown in seconds, measured from the last grab. For example, a grab at 10.0 makes the
    /// button grabbable again from 12.0.
    /// </summary>
    const float TimeUtillPressIsAvaliable = 2.0f;

    byte RPC_CLIENT_BUTTON_PRESSED;

    [FMODUnity.EventRef]
    [SerializeField]
    string buttonPressSoundEvent = "event:/Objects/Objects_Button";

    [SerializeField]
    public UnityEngine.Events.UnityEvent onButtonPressed;

    /// <summary>
    /// Despite its name, this holds the Time.time of the last grab rather than an elapsed duration.
    /// </summary>
    float timeSinceLastGrab;

    bool bButtonEnabled = true;
    bool bButtonLocallyDisabled;

    /// <summary>
    /// Set only where the grab occurs. Presses replayed through the RPC leave it unchanged.
    /// </summary>
    PlayerController lastPresserController;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_BUTTON_PRESSED = networkObject.RegisterRPC(ClientButtonPressed);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        GrabInteract grab = GetComponentInChildren<GrabInteract>();
        if (grab)
        {
            grab.onPlayerArmGrab += OnPlayerArmGrab;
            grab.onPlayerArmRelease += OnPlayerArmRelease;
            grab.isGrabbableFunc += IsGrabbable;
        }
    }
    void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        timeSinceLastGrab = UnityEngine.Time.time;
        if (character)
        {
            lastPresserController = character.GetPlayerController();
        }

        // Releases the hand at once, so the grab works as a tap rather than a hold.
        handJoint.ForceUngrab();

        OnPlayerArmPressed(character, handJoint);
    }
    void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {

    }
    void OnPlayerArmPressed(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        ButtonPressed();
    }
    public virtual void ButtonPressed()
    {
        // Broadcasting happens only on the server. Clients receiving the RPC call this method
        // again, but they are not the server, so nothing is sent back.
        if (networkObject != null)
        {
            if (networkObject.IsServer())
            {
                ServerOnButtonPressed();
            }
        }

        // Local disabling suppresses only the local effects. The server still broadcasts the
        // press.
        if (!bButtonLocallyDisabled)
        {
            onButtonPressed?.Invoke();

            UnityEngine.Animation anim = GetComponent<UnityEngine.Animation>();
            if (anim)
            {
                // Rewinding first restarts the animation even if it is still playing.
                anim.Rewind();
                anim.Play();
            }

            if (!string.IsNullOrEmpty(buttonPressSoundEvent))
            {
                FMODUnity.RuntimeManager.PlayOneShotAttached(buttonPressSoundEvent, gameObject);
            }
        }
    }
    bool IsGrabbable()
    {
        // bButtonEnabled blocks grabbing entirely, while bButtonLocallyDisabled only mutes the
        // effects of a press.
        return bButtonEnabled && ((UnityEngine.Time.time - timeSinceLastGrab) >= TimeUtillPressIsAvaliable);
    }
    public virtual void SetButtonEnabled(bool bButtonEnabled)
    {
        this.bButtonEnabled = bButtonEnabled;
    }
    public bool IsButtonEnabled()
    {
        return bButtonEnabled;
    }
    public void SetButtonLocallyDisabled(bool bButtonLocallyDisabled)
    {
        this.bButtonLocallyDisabled = bButtonLocallyDisabled;
    }
    public PlayerController GetLastPresserController()
    {
        return lastPresserController;
    }

    void ServerOnButtonPressed()
    {
        if (networkObject == null) { return; }
        if (!networkObject.IsServer()) { return; }

        // Sent to the other machines because the server has already handled the press locally.
        networkObject.SendRPC(RPC_CLIENT_BUTTON_PRESSED, RPCRecievers.Others);
    }
    void ClientButtonPressed(HawkNetReader reader, HawkRPCInfo info)
    {
        ButtonPressed();
    }
}
