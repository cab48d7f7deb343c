/*
 * A lab machine whose flow is driven by the server. Pressing the touch button turns the button off
 * and tells every client to play the animator's Start state. Animation events then do the rest on
 * the server. The DyePlayers event recolours each character found within dyeRadius of
 * dyeCenterTransform over dyeTimeSeconds. The FinishedAnimation event turns the button back on
 * after dyeTimeSeconds, and also broadcasts a random dialog index that each client plays through
 * the NPC dialog controller.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

[DisallowMultipleComponent]
public class JellyManBasementLabMachine : HawkNetworkBehaviour
{
	/// <summary>
	/// RPC ids come from RegisterRPC, so they are only valid once RegisterRPCs has run.
	/// </summary>
	private byte RPC_CLIENT_ACTIVATE;

	private byte RPC_CLIENT_PLAY_DIALOG;

	[SerializeField]
	private Animator animator;

	[SerializeField]
	private TouchButtonSet touchButton;

	[SerializeField]
	private Transform dyeCenterTransform;

	[SerializeField]
	private float dyeRadius = 5f;

	[SerializeField]
	private float dyeTimeSeconds = 5f;

	[SerializeField]
	private Color playerDyeColor;

	[SerializeField]
	private PlayerNPCDialog npcDialogController;

	[SerializeField]
	private NPCDialogScriptableObject[] dialogs;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_ACTIVATE = networkObject.RegisterRPC(ClientActivate);
		RPC_CLIENT_PLAY_DIALOG = networkObject.RegisterRPC(ClientPlayDialog);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		touchButton.onButtonPressed.AddListener(OnActivateButtonPressed);
	}

	public void AnimationEvent_FinishedAnimation()
	{
		// The event fires on every client, but only the server acts, so the button re-enable and
		// the dialog pick happen once.
		if ((object)base.networkObject != null && base.networkObject.IsServer())
		{
			StartCoroutine(AnimationFinished());
			if (dialogs != null && dialogs.Length != 0)
			{
				// Random.Range with int bounds excludes the maximum, so with 3 dialogs the index
				// is 0, 1 or 2.
				byte arg = (byte)UnityEngine.Random.Range(0, dialogs.Length);
				base.networkObject.SendRPC(RPC_CLIENT_PLAY_DIALOG, RPCRecievers.All, arg);
			}
		}
	}

	public void AnimationEvent_DyePlayers()
	{
		if ((object)base.networkObject != null && base.networkObject.IsServer() && dyeCenterTransform)
		{
			// The mask int.MaxValue covers layers 0 to 30, and trigger colliders are included in
			// the query.
			Collider[] colliders = Physics.OverlapSphere(dyeCenterTransform.position, dyeRadius, int.MaxValue, QueryTriggerInteraction.Collide);
			// A character with several colliders in range lands in the set only once, so it is
			// dyed only once.
			HashSet<CharacterCustomize> dyedCharacters = new HashSet<CharacterCustomize>();
			for (int i = 0; i < colliders.Length; i++)
			{
				CharacterCustomize characterCustomize = colliders[i].GetComponentElseParent<CharacterCustomize>();
				if (characterCustomize)
				{
					dyedCharacters.Add(characterCustomize);
				}
			}
			foreach (CharacterCustomize characterCustomize in dyedCharacters)
			{
				characterCustomize.SetCharacterColor(playerDyeColor, bSmoothTransition: true, dyeTimeSeconds);
			}
		}
	}

	private IEnumerator AnimationFinished()
	{
		// Waiting the dye duration means the button only turns back on after the colour transition
		// has had time to finish.
		yield return new WaitForSeconds(dyeTimeSeconds);
		if (touchButton)
		{
			touchButton.SetOn(bOn: true, bSyncNetwork: true, bPlaySounds: true);
		}
	}

	private void OnActivateButtonPressed()
	{
		if ((object)base.networkObject == null || !base.networkObject.IsServer())
		{
			return;
		}
		if (touchButton)
		{
			// The button goes off straight away and stays off until AnimationFinished turns it
			// back on.
			touchButton.SetOn(bOn: false, bSyncNetwork: true, bPlaySounds: true);
		}
		base.networkObject.SendRPC(RPC_CLIENT_ACTIVATE, RPCRecievers.All);
	}

	private void ClientPlayDialog(HawkNetReader reader, HawkRPCInfo info)
	{
		byte dialogIndex = reader.ReadByte();
		// The upper-bound check rejects an index beyond this client's dialogs array.
		if (npcDialogController && dialogIndex >= 0 && dialogIndex < dialogs.Length)
		{
			NPCDialogScriptableObject nPCDialogScriptableObject = dialogs[dialogIndex];
			if (nPCDialogScriptableObject)
			{
				npcDialogController.PlayDialog(nPCDialogScriptableObject, NPCDialogType.Interrupt, bClearPrevious: true, this);
			}
		}
	}

	private void ClientActivate(HawkNetReader reader, HawkRPCInfo info)
	{
		// Only RPCs sent by the host start the animation.
		if (info.sender.IsHost && animator)
		{
			animator.Play("Start");
		}
	}

	/// <summary>
	/// Draws the dye sphere in the editor so dyeRadius can be tuned visually.
	/// </summary>
	private void OnDrawGizmosSelected()
	{
		if (dyeCenterTransform)
		{
			Gizmos.color = Color.red;
			Gizmos.DrawWireSphere(dyeCenterTransform.position, dyeRadius);
		}
	}
}
