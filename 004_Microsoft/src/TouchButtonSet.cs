/*
 * Extends a touch button into an on/off switch that the server drives and replicates. When pressed
 * on the server, it works out the new state, flipped or kept depending on bToggleWhenPressed. It
 * pushes that state to every IWobblySetBool on the objects registered under the configured GUID,
 * then applies it through SetOn. SetOn swaps the material, plays a sound, sends the RPC and
 * enables or disables pressing. NetworkPost applies the serialized starting state silently unless
 * something has already set it.
 */
using HawkNetworking;
using System;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// A concrete subclass lets the UnityEvent&lt;bool&gt; be serialized and wired up in the inspector.
/// </summary>
[Serializable]
public class TouchButtonSetEvent : UnityEvent<bool>
{
}

[DisallowMultipleComponent]
public class TouchButtonSet : TouchInteractButton, IWobblySetBool
{
    /// <summary>
    /// Toggle buttons raise this from SetOn whenever the state is applied. Non-toggle buttons raise
    /// it from ButtonPressed on each press.
    /// </summary>
    [SerializeField]
    public TouchButtonSetEvent onButtonSetChanged;
    [SerializeField]
    public TouchButtonSetEvent onButtonOnOffChanged; //called whenever the button material changes

    /// <summary>
    /// Parsed as a Guid on press; a string that does not parse means no linked components are
    /// updated.
    /// </summary>
    [SerializeField]
    private string wobblySetBoolGUID;
    [SerializeField]
    protected bool bToggleWhenPressed = true;
    [SerializeField]
    protected bool bAllowPlayersToPressWhenOff = true;
    [SerializeField]
    private bool bOn = true;

    [SerializeField]
    private MeshRenderer buttonRenderer;
    [SerializeField]
    private Material onMaterial;
    [SerializeField]
    private Material offMaterial;

    [SerializeField]
    [FMODUnity.EventRef]
    private string onSound;
    [SerializeField]
    [FMODUnity.EventRef]
    private string offSound;

    //RPC
    private byte RPC_CLIENT_SET_BOOL;
    /// <summary>
    /// Stays false until the first SetOn. It lets that first call run even when bOn already
    /// matches, and stops NetworkPost from overwriting a state that is already set.
    /// </summary>
    private bool bAlreadySet = false;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_BOOL = networkObject.RegisterRPC(ClientSetBool);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        if (!bAlreadySet)
        {
            // Applies the starting state with no sound and no RPC.
            SetOn(bOn, false, false);
        }
    }

    public override void ButtonPressed()
    {
        base.ButtonPressed();

        // Only the server reacts to presses; clients learn the result through ClientSetBool.
        if (!GUIDComponentManager.Instance || networkObject == null || !networkObject.IsServer())
            return;

        bool bNewState = bOn;
        if (bToggleWhenPressed)
            bNewState = !bOn;

        if (Guid.TryParse(wobblySetBoolGUID, out Guid guid))
        {
            var guidComponents = GUIDComponentManager.Instance.GetGUIDComponents(guid);

            foreach (var guidComponent in guidComponents)
            {
                var setBools = guidComponent.GetComponents<IWobblySetBool>();
                
                foreach(var setBool in setBools)
                {
                    setBool.Set(bNewState);
                }
            }
        }

        SetOn(bNewState, true, true);

        // For non-toggle buttons SetOn does not raise this event, so the press is reported here
        // instead.
        if(!bToggleWhenPressed)
            onButtonSetChanged?.Invoke(bNewState);
    }

    private void ClientSetBool(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied the state before broadcasting, so it ignores its own RPC.
        if (networkObject.IsServer())
            return;

        bool bNewOn = reader.ReadBoolean();
        SetOn(bNewOn, true, true);
    }

    public void SetOn(bool bOn, bool bPlaySounds = true, bool bSyncNetwork = true)
    {
        // Example: on a button already set and on, SetOn(true) returns here with no sound, RPC or
        // event.
        if (this.bOn == bOn && bAlreadySet)
            return;

        this.bOn = bOn;
        bAlreadySet = true;

        SetOn_Renderer(bOn, bPlaySounds);

        // Only the server broadcasts, and only when bSyncNetwork is set; client-side calls change
        // just the local state.
        if((networkObject != null && networkObject.IsServer()) && bSyncNetwork)
            networkObject.SendRPC(RPC_CLIENT_SET_BOOL, true, RPCRecievers.All, bOn);

        if (bToggleWhenPressed)
            onButtonSetChanged?.Invoke(bOn);

        // With bAllowPlayersToPressWhenOff cleared, an off button cannot be pressed; every other
        // case re-enables pressing.
        if (!bAllowPlayersToPressWhenOff && !bOn)
        {
            SetButtonEnabled(false);
        }
        else
        {
            SetButtonEnabled(true);
        }
    }

    private void SetOn_Renderer(bool bOn, bool bPlaySounds)
    {
        if (buttonRenderer)
        {
            Material material = bOn ? onMaterial : offMaterial;
            // Sound and onButtonOnOffChanged fire only on a real material change, so they stay
            // silent when no renderer is set or both materials are the same.
            if (material != buttonRenderer.sharedMaterial)
            {
                buttonRenderer.sharedMaterial = material;
                onButtonOnOffChanged?.Invoke(bOn);

                if (bPlaySounds)
                {
                    if (bOn)
                    {
                        if (!string.IsNullOrEmpty(onSound))
                            FMODUnity.RuntimeManager.PlayOneShot(onSound, transform.position);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(offSound))
                            FMODUnity.RuntimeManager.PlayOneShot(offSound, transform.position);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Entry point for IWobblySetBool, used by other switches through their GUID link; it plays
    /// sounds and syncs when run on the server.
    /// </summary>
    public void Set(bool bValue)
    {
        SetOn(bValue);
    }

    public override void SetButtonEnabled(bool bButtonEnabled)
    {
        base.SetButtonEnabled(bButtonEnabled);
    }

    public void Toggle()
    {
        SetOn(!bOn);
    }

    public bool IsOn()
    {
        return bOn;
    }
}
