/*
 * Drives the science machine's vegetable dispenser. The server holds the selected vegetable and
 * cycles it with NextScience and PreviousScience. Each change is mirrored to the other clients by
 * RPC, and every peer updates the screen mesh and plays a change sound. When a container arrives
 * it is given the selected vegetable and filled two seconds later. Every peer is also told by RPC
 * to fire that vegetable's animation trigger. Animation events then play particles and sound and
 * clear the busy flag that IsDone reports.
 */
using System;
using System.Collections;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[Serializable]
public class ScienceVegitableData {
	public ScienceVegitable scienceVegitable;
	public string animationTrigger;
	public Mesh screenMesh;
}
[RequireComponent(typeof(Animator))]
public class MountainBaseVegetableDispenser : MountainBaseScienceMachineBit {
	private byte RPC_CLIENT_PLAY_ANIMATION;
	private byte RPC_CLIENT_SET_SELECTED;
	[Header("Top Particle")]
	[SerializeField] private BaseParticle beanTopParticle;
	[SerializeField] private BaseParticle cornTopParticle;
	[SerializeField] private BaseParticle caulTopParticle;
	[SerializeField] private BaseParticle tomatoTopParticle;
	[Header("Base Particle")]
	[SerializeField] private BaseParticle beanBaseParticle;
	[SerializeField] private BaseParticle cornBaseParticle;
	[SerializeField] private BaseParticle caulBaseParticle;
	[SerializeField] private BaseParticle tomatoBaseParticle;
	[Header("Settings")]
	[SerializeField] private ScienceVegitableData[] vegitableDatas;
	[SerializeField] private MeshFilter screenMeshFilter;
	[SerializeField,EventRef] private string screenChangeSound;
	[SerializeField,EventRef] private string sound = "event:/Objects/MountainBase/ScienceMachine/Objects_ScienceMachine_Stg3_VegDrop";

	/// <summary>
	/// Starts at the enum's default value until the server selects another; Start applies it so the
	/// screen matches on spawn.
	/// </summary>
	private ScienceVegitable selectedVegitable;
	/// <summary>
	/// Set when the play-animation RPC arrives and cleared by the clip's finish event, so it stays
	/// true for the whole clip on each peer.
	/// </summary>
	private bool bAnimating;

	protected override void Awake() {
		base.Awake();
	}

	protected override void Start() {
		base.Start();
		this.SetSelectedScience_Internal(selectedVegitable);
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_PLAY_ANIMATION = networkObject.RegisterRPC(ClientPlayAnimation);
		RPC_CLIENT_SET_SELECTED = networkObject.RegisterRPC(ClientSetSelected);
	}

	public override void Arrive(MountainBaseScienceLargeContainer container) {
		// Ignores arrivals while a dispense animation runs, so a container is not assigned or
		// filled during it.
		if (bAnimating) return;
		container.SetScienceVegitable(selectedVegitable);
		StartCoroutine(Delay(container));

		if(networkObject != null && networkObject.IsServer()){
			// Only the server broadcasts, and bAnimating is set only in the handler, so the
			// server's own busy state also depends on receiving this All RPC.
			networkObject.SendRPC(RPC_CLIENT_PLAY_ANIMATION, RPCRecievers.All, (byte)selectedVegitable);
		}
	}
	private IEnumerator Delay(MountainBaseScienceLargeContainer container) {
		// The fill is delayed two seconds and skipped if the container has been destroyed
		// meanwhile.
		yield return new WaitForSeconds(2f);
		if (container) {
			container.SetFilled(true, 0.6f, 0.33333333333333331f);
		}
	}

	public override bool IsDone() {
		return !bAnimating;
	}

	/// <summary>
	/// Invoked by animation events on the dispense clips, so these method names must match the
	/// events set on those clips.
	/// </summary>
	private void AnimationEvent_Finished() {
		bAnimating = false;
	}
	private void AnimationEvent_Start() {
		if (!string.IsNullOrEmpty(sound)) {
			RuntimeManager.PlayOneShot(sound, transform.position);
		}
	}

	private void AnimationEvent_Top_Bean_Play() {
		if(beanTopParticle) beanTopParticle.Play();
	}
	private void AnimationEvent_Top_Bean_Stop() {
		if(beanTopParticle) beanTopParticle.Stop();
	}
	private void AnimationEvent_Top_Corn_Play() {
		if(cornTopParticle) cornTopParticle.Play();
	}
	private void AnimationEvent_Top_Corn_Stop() {
		if(cornTopParticle) cornTopParticle.Stop();
	}
	private void AnimationEvent_Top_Caul_Play() {
		if(caulTopParticle) caulTopParticle.Play();
	}
	private void AnimationEvent_Top_Caul_Stop() {
		if(caulTopParticle) caulTopParticle.Stop();
	}
	private void AnimationEvent_Top_Tomato_Play() {
		if (tomatoTopParticle) tomatoTopParticle.Play();
	}
	private void AnimationEvent_Top_Tomato_Stop() {
		if(tomatoTopParticle) tomatoTopParticle.Stop();
	}

	private void AnimationEvent_Base_Bean_Play() {
		if(beanBaseParticle) beanBaseParticle.Play();
	}
	private void AnimationEvent_Base_Bean_Stop() {
		if(beanBaseParticle) beanBaseParticle.Stop();
	}
	private void AnimationEvent_Base_Corn_Play() {
		if(cornBaseParticle) cornBaseParticle.Play();
	}
	private void AnimationEvent_Base_Corn_Stop() {
		if(cornBaseParticle) cornBaseParticle.Stop();
	}
	private void AnimationEvent_Base_Caul_Play() {
		if(caulBaseParticle) caulBaseParticle.Play();
	}
	private void AnimationEvent_Base_Caul_Stop() {
		if(caulBaseParticle) caulBaseParticle.Stop();
	}
	private void AnimationEvent_Base_Tomato_Play() {
		if (tomatoBaseParticle) tomatoBaseParticle.Play();
	}
	private void AnimationEvent_Base_Tomato_Stop() {
		if(tomatoBaseParticle) tomatoBaseParticle.Stop();
	}

	private void ClientPlayAnimation(HawkNetReader reader, HawkRPCInfo info){
		// The vegetable is sent as a single byte, so its enum values must fit in a byte.
		ScienceVegitable vegitable = (ScienceVegitable)reader.ReadByte();
		bAnimating = true;

		if(this.vegitableDatas != null) {
			// Uses the first data entry for that vegetable; with no match, no trigger fires and
			// bAnimating is left set.
			ScienceVegitableData vegitableData = Array.Find(vegitableDatas, x=>{return x.scienceVegitable == vegitable;});
			if(vegitableData != null) {
				Animator animator = GetComponent<Animator>();
				if(animator){
					animator.SetTrigger(vegitableData.animationTrigger);
				}
			}
		}
	}
	private void ClientSetSelected(HawkNetReader reader, HawkRPCInfo info){
		if(networkObject.IsServer()){
			return;//Ignore, because this is the server
		}

		this.SetSelectedScience_Internal((ScienceVegitable)reader.ReadByte());
	}

	public void SetSelectedScience(ScienceVegitable selectedVegitable) {
		if(networkObject == null || !networkObject.IsServer()){
			return;
		}
		// An unchanged selection is dropped, so no RPC is sent and no screen sound plays.
		if(this.selectedVegitable == selectedVegitable) return;

		// Sends to Others, because the server applies the change itself on the next line.
		networkObject.SendRPC(RPC_CLIENT_SET_SELECTED, true, RPCRecievers.Others, (byte)selectedVegitable);
		this.SetSelectedScience_Internal(selectedVegitable);
	}
	private void SetSelectedScience_Internal(ScienceVegitable selectedVegitable){
		this.selectedVegitable = selectedVegitable;
		if (screenMeshFilter) {
			if (vegitableDatas != null) {
				ScienceVegitableData vegitableData = Array.Find(vegitableDatas, x=>{return x.scienceVegitable == selectedVegitable;});
				if (vegitableData != null) {
					screenMeshFilter.sharedMesh = vegitableData.screenMesh;
				}
			}
			// The change sound plays whenever a screen filter is assigned, even when no entry
			// matches and the mesh stays as it was.
			RuntimeManager.PlayOneShot(screenChangeSound, screenMeshFilter.transform.position);
		}
	}

	public void NextScience() {
		if(networkObject == null || !networkObject.IsServer()){
			return;
		}
		// Wraps around the data array: with four entries, index 3 goes to 0. If the current
		// selection is not in the array, nothing happens.
		int currentIndex = Array.FindIndex(vegitableDatas, x=>{return x.scienceVegitable == selectedVegitable;});
		if (currentIndex >= 0) {
			currentIndex++;
			if (currentIndex >= vegitableDatas.Length) {
				currentIndex = 0;
			}
			this.SetSelectedScience(vegitableDatas[currentIndex].scienceVegitable);
		}
	}
	public void PreviousScience() {
		if(networkObject == null || !networkObject.IsServer()){
			return;
		}
		// Wraps the other way: index 0 goes to Length - 1, so 3 with four entries.
		int currentIndex = Array.FindIndex(vegitableDatas, x=>{return x.scienceVegitable == selectedVegitable;});
		if (currentIndex >= 0) {
			currentIndex--;
			if (currentIndex < 0) {
				currentIndex = vegitableDatas.Length - 1;
			}
			this.SetSelectedScience(vegitableDatas[currentIndex].scienceVegitable);
		}
	}
}
