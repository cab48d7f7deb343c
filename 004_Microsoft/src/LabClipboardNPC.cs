/*
 * Plays a bend-down animation on an NPC when its touch button turns off; the server starts it
 * locally and sends an RPC to the other peers. Animation events then press the button again if it
 * is still disabled and play the clipboard sound attached to the clipboard transform.
 */
using HawkNetworking;
using FMODUnity;

using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(HawkNetworkBehaviour))]
[RequireComponent(typeof(Animator))]
public class LabClipboardNPC : HawkNetworkSubBehaviour {
	private byte RPC_CLIENT_BEND_DOWN;

	[SerializeField]
	private TouchButtonSet interactButton;
	[SerializeField]
	private Transform clipboard;
	[SerializeField]
	[EventRef]
	private string clipBoardAnimationSound = "event:/Objects/MountainBase/ScienceLab/Objects_ScienceLab_WobblyClipboardAnimation";

	private Animator animator;

	public override void RegisterRPCs(HawkNetworkObject networkObject) {
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_BEND_DOWN = networkObject.RegisterRPC(ClientBendDown);
	}

	public override void NetworkStart(HawkNetworkObject networkObject) {
		base.NetworkStart(networkObject);

		animator = GetComponent<Animator>();

		if(interactButton) {
			interactButton.onButtonSetChanged.AddListener(OnButtonSetChanged);
		}
	}

	private void ClientBendDown(HawkNetReader reader, HawkRPCInfo info) {
		Play_BendDown_Internal();
	}

	private void OnButtonSetChanged(bool bOn) {
		if(!bOn) {
			// Every peer gets this event, but Play_BendDown returns unless it runs on the server.
			Play_BendDown();
		}
	}

	private void AnimationEvent_PressButton() {
		if(interactButton && !interactButton.IsButtonEnabled()) {
			interactButton.ButtonPressed();
		}
	}

	private void AnimationEvent_PlaySound() {
		if(clipboard) {
			if(string.IsNullOrEmpty(clipBoardAnimationSound)) {
				return;
			}
			
			RuntimeManager.PlayOneShotAttached(clipBoardAnimationSound, clipboard.gameObject);
		}
	}

	private void Play_BendDown() {
		if(networkObject == null || !networkObject.IsServer()) {
			return;
		}

		// Others leaves out the server, which fires the trigger itself on the next line, so each
		// peer fires tBendDown once.
		networkObject.SendRPC(RPC_CLIENT_BEND_DOWN, RPCRecievers.Others);

		Play_BendDown_Internal();
	}

	private void Play_BendDown_Internal() {
		if(animator) {
			animator.SetTrigger("tBendDown");
		}
	}
}
