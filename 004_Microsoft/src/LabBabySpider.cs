/*
 * Plays a random dialog line from the spider while hands hold it, and waits until DialogInterval
 * seconds pass with no dialog playing before the next line. Grab and release callbacks count the
 * holding hands and start or stop a single GrabUpdate coroutine. Each line is broadcast as an
 * index into dialogs, so every peer plays the same one.
 */
using ModWobblyLife;
using HawkNetworking;
using System.Collections;
using UnityEngine;

/// <summary>
/// Script for the spider in the ScienceLab.  Makes the spider talk while it is held.
/// </summary>
[RequireComponent(typeof(PlayerNPCDialog))]
public class LabBabySpider : HawkNetworkSubBehaviour, IGrabInteract, IModGrabbable {
	private byte RPC_CLIENT_SET_DIALOG;

	[SerializeField]
	private NPCDialogScriptableObject[] dialogs;

	private int grabCount = 0;

	private const float DialogInterval = 5f;
	private Coroutine grabUpdateCoroutine;

	public override void RegisterRPCs(HawkNetworkObject networkObject) {
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_SET_DIALOG = networkObject.RegisterRPC(ClientSetDialog);
	}

	public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint) {
		++grabCount;

		WorldDynamicObject dynamicObject = GetComponent<WorldDynamicObject>();
		// Grabbing the original world object swaps in a replacement and returns without starting
		// dialog.
		if(dynamicObject && dynamicObject.IsOrignalObject()) {
			dynamicObject.ForceReplacement();
			return;
		}

		if(grabUpdateCoroutine == null) {
			grabUpdateCoroutine = StartCoroutine(GrabUpdate());
		}
	}

	public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint) {
		--grabCount;

		if(grabCount <= 0) {
			if(grabUpdateCoroutine != null) {
				StopCoroutine(grabUpdateCoroutine);
				grabUpdateCoroutine = null;
			}
		}
	}

	private IEnumerator GrabUpdate() {
		float dialogTime = Time.time;
		PlayerNPCDialog npcDialog = GetComponent<PlayerNPCDialog>();

		while(true) {
			yield return null;

			if(!npcDialog.IsPlayingDialog()) {
				// The timer resets on every frame that dialog plays, so the next line starts 5
				// seconds after the previous one ends, not after it started.
				float dt = Time.time - dialogTime;
				if(dt >= DialogInterval) {
					dialogTime = Time.time;

					// Random.Range with ints excludes the upper bound, so the index runs from 0 to
					// dialogs.Length - 1.
					byte dialogIndex = (byte)UnityEngine.Random.Range(0, dialogs.Length);
					networkObject.SendRPC(RPC_CLIENT_SET_DIALOG, RPCRecievers.All, dialogIndex);
				}
			}
			else {
				dialogTime = Time.time;
			}
		}
	}

	public bool IsGrabbable() {
		return true;
	}

	private void ClientSetDialog(HawkNetReader reader, HawkRPCInfo info) {
		PlayerNPCDialog npcDialog = GetComponent<PlayerNPCDialog>();
		if(npcDialog) {
			byte dialogIndex = reader.ReadByte();
			npcDialog.PlayDialog(dialogs[dialogIndex], NPCDialogType.Normal, false);
		}
	}
}
