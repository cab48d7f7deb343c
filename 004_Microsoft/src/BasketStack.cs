/*
 * A stack of baskets. Grabbing it hands the player a single basket and swaps the stack for a fresh
 * copy. On a grab, a basket prefab is spawned and forced into the grabbing hand at its Handle
 * child. If a replacement prefab is set, a new stack is spawned at the same pose, and this stack
 * is told to remove itself once the copy exists on the owner. Removal hides the stack on each peer
 * that runs it, and only the server destroys it. A two second delay after Awake keeps a newly
 * spawned stack from being grabbed at once.
 */
using HawkNetworking;
using UnityEngine;
using ModWobblyLife;
using UnityEngine.SceneManagement;

[DisallowMultipleComponent, RequireComponent(typeof(MeshFilter)), RequireComponent(typeof(ToolChunkSorter))]
public class BasketStack : HawkNetworkBehaviour, IGrabInteract, IModGrabbable {

    private byte RPC_CLIENT_REPLACE_BASKET_STACK;

    [SerializeField]
    private GameObject basketPrefab;
    [SerializeField]
    private BasketStack replaceStackPrefab;

    /// <summary>
    /// Time.time when Awake ran, used by IsGrabbable.
    /// </summary>
    private float time;

    protected override void Awake() {
        base.Awake();

        this.time = Time.time;
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject) {
        base.RegisterRPCs(networkObject);

        this.RPC_CLIENT_REPLACE_BASKET_STACK = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientReplaceBasketStack));
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint) {
        if(this.networkObject != null) {
            HawkNetworkBehaviour basket = null;

            if(this.basketPrefab) {
                // Spawning works through a callback, so basket is set only when that callback
                // runs.
                NetworkPrefab.SpawnNetworkPrefab(this.basketPrefab, delegate (HawkNetworkBehaviour basketObject) {
                    basket = basketObject;

                    if(basketObject) {
                        Transform handle = basketObject.transform.Find("Handle");

                        if(handle) {
                            // Uses the handle's local position as the grab point, so the hand
                            // closes on the handle and not on the basket's origin.
                            handJoint.ForceGrab(basketObject.gameObject, handle.localPosition);
                        }
                    }
                }, this.transform.position, Quaternion.identity);
            }

            if(this.replaceStackPrefab) {
                NetworkPrefab.SpawnNetworkPrefab(this.replaceStackPrefab.gameObject, delegate (HawkNetworkBehaviour replaceBasketBehaviour) {

                    if(replaceBasketBehaviour) {

                        // Keeps the replacement in the same scene as this stack, instead of the
                        // scene it was spawned into.
                        SceneManager.MoveGameObjectToScene(replaceBasketBehaviour.gameObject, this.gameObject.scene);

                        uint networkID = replaceBasketBehaviour.networkObject.GetNetworkID();

                        // basket is non-null only if the basket's spawn callback has already run.
                        // In that case every basket collider ignores every replacement collider,
                        // so the basket in hand doesn't collide with the new stack it overlaps.
                        if(basket) {

                            Collider[] collidersA = basket.GetComponentsInChildren<Collider>();
                            Collider[] collidersB = replaceBasketBehaviour.GetComponentsInChildren<Collider>();

                            for(int i = 0; i < collidersA.Length; i++) {
                                for(int j = 0; j < collidersB.Length; j++) {
                                    Physics.IgnoreCollision(collidersA[i], collidersB[j], true);
                                }
                            }
                        }
                        
                        // Tells the owner that a replacement exists and sends its network ID. Then
                        // this stack removes itself here.
                        this.networkObject.SendRPC(this.RPC_CLIENT_REPLACE_BASKET_STACK, RPCRecievers.Owner, new object[] { true, networkID });
                        this.OnBasketRemoved();
                    }

                }, this.transform.position, this.transform.rotation, null, false, true);
            }
            else {
                this.OnBasketRemoved();
                // With no replacement prefab the stack simply goes away. The false flag tells the
                // owner not to wait for a new object.
                this.networkObject.SendRPC(this.RPC_CLIENT_REPLACE_BASKET_STACK, RPCRecievers.Owner, new object[] { false });
            }
        }
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint) {
    }

    private void OnBasketRemoved() {
        if(this.networkObject == null) return;

        // Hide the basket
        this.gameObject.SetActive(false);

        // Only the server should destroy it
        if(this.networkObject.IsServer()) {
            // Destroyed after a one second delay. It is already hidden, so the player doesn't see
            // the delay.
            this.networkObject.Destroy(1f);
        }
    }

    private void ClientReplaceBasketStack(HawkNetReader reader, HawkRPCInfo info) {
        if(reader.ReadBoolean()) {
            // Replace the current basket stack behaviour with the other one
            this.StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(reader.ReadUInt32(), delegate (HawkNetworkBehaviour networkBehaviour) {
                this.OnBasketRemoved();
            }));
        }
        else {
            this.OnBasketRemoved();
        }
    }

    public bool IsGrabbable() {
        // For example, a stack that woke at 10.0 s can be grabbed from 12.0 s.
        return (Time.time - this.time) >= 2f;
    }
}
