/*
 * Base for a spell spawned by the spell book. On every peer, NetworkPost starts SimulateSpell,
 * which waits a frame, plays the spell clip to its end and waits for IsAllowedToClose, which
 * subclasses can override. The server then calls the book's close callback and destroys the spell.
 * ServerSetSpellBook stores the book once and broadcasts its network id, so clients parent the
 * spell under the book's spawn transform.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;

public class WizardPropSpellBookSpell : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_SET_SPELLBOOK;
    [SerializeField] private new Animation animation;
    [SerializeField] private AnimationClip spellClip;
    private WizardPropSpellBook spellBook;
    private System.Action closeBookAction;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_SPELLBOOK = networkObject.RegisterRPC(ClientSetSpellbook,
            RPCValidateMask.Server);
    }

    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        StartCoroutine(SimulateSpell());
    }

    protected void OnStartedSpell()
    {
    }

    protected void OnStoppedSpell()
    {
    }

    private IEnumerator SimulateSpell()
    {
        yield return null;
        OnStartedSpell();
        if (animation && spellClip)
        {
            animation.Play(spellClip.name);
            yield return new WaitUntil(() => !animation.isPlaying);
        }

        yield return new WaitUntil(IsAllowedToClose);
        OnStoppedSpell();
        // Only ServerSetSpellBook sets spellBook and closeBookAction, and it returns early on
        // non-server peers, so clients skip the callback.
        if (spellBook)
        {
            closeBookAction?.Invoke();
        }

        if (networkObject.IsServer())
        {
            networkObject.Destroy();
        }
    }

    private void ClientSetSpellbook(HawkNetReader reader, HawkRPCInfo info)
    {
        uint netId = reader.ReadUInt32();
        // The book may not exist yet on this client, so parenting waits until its network object
        // becomes available.
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(netId, x =>
        {
            if (x)
            {
                WizardPropSpellBook sb = x.GetComponent<WizardPropSpellBook>();
                if (sb)
                {
                    transform.parent = sb.GetSpellSpawnTransform();
                    transform.localPosition = Vector3.zero;
                    transform.localRotation = Quaternion.identity;
                }
            }
        }));
    }

    internal void ServerSetSpellBook(WizardPropSpellBook spellBook, System.Action closeBookAction)
    {
        if (networkObject == null || !networkObject.IsServer()) return;
        // Only the first book assignment is kept; later calls are ignored.
        if (this.spellBook) return;
        this.spellBook = spellBook;
        this.closeBookAction = closeBookAction;

        networkObject.SendRPC(RPC_CLIENT_SET_SPELLBOOK, true, RPCRecievers.AllBuffered, spellBook.networkObject.GetNetworkID());
    }

    protected virtual bool IsAllowedToClose()
    {
        return true;
    }
}
