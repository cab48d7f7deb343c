/*
 * Tracks which world chunk a networked object sits in and, on the server, reacts when it crosses
 * chunks: it moves chunk load and unload callbacks to the new chunk, moves the object into that
 * chunk's scene, and destroys it once its chunk has stayed unloaded. An original scene object is
 * swapped for a network-spawned duplicate the first time it reaches a loaded chunk through that
 * path or is grabbed. The duplicate is marked as a replacement, takes over the transform and
 * rigidbody state, and clients are told by RPC to hide their copy. NetworkStart must run before
 * any chunk update, since it assigns the cached transform and callback delegates.
 */
using System;
using HawkNetworking;
using ModWobblyLife;
using UnityEngine;
using UnityEngine.SceneManagement;

[DisallowMultipleComponent]
[ExecuteInEditMode]
public class WorldDynamicObject : HawkNetworkSubBehaviour, IGrabInteract, IModGrabbable
{
    [Tooltip("Basically allows the object to be in a chunk but not in the chunk scene / this will still destroy if the chunk is unloaded")]
    [SerializeField] private bool bMoveSceneOnChunkChanged = true;
    [Tooltip("Basically turns the chunk system off so it doesn't belong in a scene chunk and if the chunk is unloaded then it will still stay")]
    [SerializeField] private bool bAllowedSceneChanged = true;
    /// <summary>
    /// Only gates IsAllowedToBeReplaced; false keeps this object from ever being duplicated.
    /// </summary>
    [SerializeField] private bool bIsAllowedToBeReplaced = true;
    /// <summary>
    /// When set, chunk position and the physics holder use this transform instead of the
    /// GameObject's own.
    /// </summary>
    [SerializeField] private Transform overrideTransform;
    /// <summary>
    /// Hides Component.transform and stays null until NetworkStart assigns it; UpdateChunkPosition
    /// returns early while it is unassigned.
    /// </summary>
    private new Transform transform;
    
    /// <summary>
    /// Set when this object starts its own replacement, so IsAllowedToBeReplaced refuses a second
    /// one while the duplicate is pending.
    /// </summary>
    private bool bReplaced = false;
    
    /// <summary>
    /// A sentinel no real chunk matches, so the first UpdateChunkPosition always sees a change.
    /// </summary>
    private Vector2Int currentChunkPosition = new Vector2Int(-999999, -999999);
    /// <summary>
    /// True for objects not created by replacement; MarkReplacement clears it on each duplicate.
    /// </summary>
    private bool bOrignalObject = true;

    private byte RPC_CLIENT_REPLACE_OBJECT;

    /// <summary>
    /// Gates UpdateDestroyWhenOutOfChunk, so nothing is destroyed before the first chunk change is
    /// processed; scene objects set up in NetworkPost leave it false.
    /// </summary>
    private bool bChangedChunkAtleastOnce = false;

    /// <summary>
    /// Together with the timestamp below, this delays destruction until the chunk has been seen
    /// unloaded for at least 0.2 seconds.
    /// </summary>
    private bool bTriggerPendDestroy = false;
    private float timeSinceTriggeredPendDestroy = 0f;
    
    /// <summary>
    /// Set on every server call of RespawnObject_Internal; if it is already true when NetworkPost
    /// runs, replacement is forced at once.
    /// </summary>
    private bool bTriggerForceReplacement = false;

    private bool bUsePhysicsHolder = true;
    private GameObject physicsHolder = null;

    /// <summary>
    /// Cached once in NetworkStart so the add and remove calls on WorldManager pass the same
    /// delegate instances.
    /// </summary>
    private Action<Vector2Int> onCurrentChunkLoaded;
    private Action<Vector2Int> onCurrentChunkUnloaded;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_REPLACE_OBJECT = networkObject.RegisterRPC(ClientReplaceObject);
    }
    
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        onCurrentChunkLoaded = OnCurrentChunkLoaded;
        onCurrentChunkUnloaded = OnCurrentChunkUnloaded;
        // Registers with the dynamic object manager; ManagerUpdate is the entry point through
        // which chunk tracking is repeated.
        UnitySingleton<WorldDynamicObjectManager>.Instance.Assign(this);

        if (overrideTransform)
        {
            transform = overrideTransform;
            return;
        }
        
        transform = gameObject.transform;
    }

    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);
        // Scene objects only record their chunk here, with no callbacks and no scene move. Spawned
        // objects run a forced update, and only duplicates (not originals) pass true so they can
        // move into the chunk scene.
        if (networkObject.IsSceneNetworkObject())
        {
            currentChunkPosition = WorldManager.WorldToChunkSpace(transform.position);
        }
        else
        {
            UpdateChunkPosition(!bOrignalObject, true);
        }
        
        if (bTriggerForceReplacement)
        {
            ForceReplacement();
        }
    }

    void OnDestroy()
    {
        // Unhooks the callbacks registered for the last recorded chunk and drops all event
        // subscribers.
        if (UnitySingleton<WorldManager>.GetRawInstance())
        {
            UnitySingleton<WorldManager>.GetRawInstance().RemoveOnServerChunkLoadedCallback(currentChunkPosition, onCurrentChunkLoaded);
            UnitySingleton<WorldManager>.GetRawInstance().RemoveOnServerChunkUnloadedCallback(currentChunkPosition, onCurrentChunkUnloaded);
        }
        
        onReplacement = null;
        onChangedChunkPosition = null;
        onPreDestory = null;
    }

    public void ManagerUpdate()
    {
        UpdateChunkPosition(true, false);
    }
    
    /// <summary>
    /// Compares the chunk under the tracked transform with the recorded one. On a change, or when
    /// bypassed, it raises onChangedChunkPosition on every peer. The server then moves callbacks to
    /// the new chunk, attaches or drops the physics holder, and may move or replace the object. The
    /// out-of-chunk destroy check runs on every call.
    /// </summary>
    private void UpdateChunkPosition(bool bReplaceMoveSceneCheck = true, bool bBypassChunkCheck = false)
    {
        // ReferenceEquals tests the field itself, so this only skips calls made before
        // NetworkStart assigned it.
        if (ReferenceEquals(transform, null)) return;
        Vector2Int newChunkPos = WorldManager.WorldToChunkSpace(transform.position);
        if (currentChunkPosition != newChunkPos || bBypassChunkCheck)
        {
            bool hasInstance = UnitySingleton<WorldManager>.InstanceExists;
            Vector2Int oldChunkPos = currentChunkPosition;
            // Subscribers receive the old position before the field is overwritten.
            onChangedChunkPosition?.Invoke(this, currentChunkPosition, newChunkPos);
            currentChunkPosition = newChunkPos;
            bChangedChunkAtleastOnce = true;
            
            if (ReferenceEquals(networkObject, null)) return;
            if (!networkObject.IsServer()) return;
            
            // Players and static objects still update their recorded chunk, but get no chunk
            // callbacks, scene moves or replacement.
            if (networkObject.GetNetworkBehaviour() is PlayerCharacter || networkObject.GetNetworkBehaviour() is StaticObject) return;

            if (hasInstance)
            {
                // Read before re-registering, so the branches below act on the state at the moment
                // of the crossing.
                bool isLoaded = UnitySingleton<WorldManager>.GetRawInstance().IsChunkLoaded(currentChunkPosition);
            
                UnitySingleton<WorldManager>.GetRawInstance().RemoveOnServerChunkLoadedCallback(oldChunkPos, onCurrentChunkLoaded);
                UnitySingleton<WorldManager>.GetRawInstance().RemoveOnServerChunkUnloadedCallback(oldChunkPos, onCurrentChunkUnloaded);
                UnitySingleton<WorldManager>.GetRawInstance().AddOnServerChunkLoadedCallback(currentChunkPosition, onCurrentChunkLoaded);
                UnitySingleton<WorldManager>.GetRawInstance().AddOnServerChunkUnloadedCallback(currentChunkPosition, onCurrentChunkUnloaded);

                // An unloaded new chunk is handled like an unload event right away, which may pin
                // the body; a loaded one frees any existing pin.
                if (!isLoaded)
                {
                    OnCurrentChunkUnloaded(currentChunkPosition);
                }
                else if(physicsHolder)
                {
                    Destroy(physicsHolder);
                    physicsHolder = null;
                }

                if (bReplaceMoveSceneCheck && bMoveSceneOnChunkChanged)
                {
                    // SceneManager.MoveGameObjectToScene only accepts root objects, so the object
                    // is detached first.
                    gameObject.transform.parent = null;
                    Scene scene;
                    scene = UnitySingleton<WorldManager>.GetRawInstance().GetSceneByChunk(currentChunkPosition);
                    if (scene.IsValid() && isLoaded)
                    {
                        // Originals stay in their scene and are replaced instead. For example, an
                        // original scene object rolling into a loaded chunk skips the move, and
                        // OnReplacementCheck spawns a duplicate that the next update moves into
                        // the chunk scene.
                        if (!bOrignalObject && bAllowedSceneChanged)
                        {
                            SceneManager.MoveGameObjectToScene(gameObject, scene);
                        }

                        OnReplacementCheck();
                    }
                    else
                    {
                        // Removing before adding leaves exactly one subscription, however many
                        // times this branch runs while the chunk scene is pending.
                        UnitySingleton<WorldManager>.GetRawInstance().onSceneChunkLoaded -= WaitForSceneChunkLoad;
                        UnitySingleton<WorldManager>.GetRawInstance().onSceneChunkLoaded += WaitForSceneChunkLoad;
                    }
                }
            }
        }
        // Runs even without a chunk change, so the pending-destroy timer keeps advancing on each
        // update.
        UpdateDestroyWhenOutOfChunk();
    }

    /// <summary>
    /// Destroys an object whose chunk stays unloaded, but only on the server and only after a 0.2
    /// second grace. Example: the chunk is first seen unloaded at t=10.0, which arms the timer. A
    /// call at t=10.25 passes 0.25 &gt;= 0.2, restamps the time and calls OnPreDestroy. If that is
    /// cancelled, it retries at most every 0.2 seconds, and a reloaded chunk disarms the timer.
    /// </summary>
    private void UpdateDestroyWhenOutOfChunk()
    {
        if (bAllowedSceneChanged
            && bChangedChunkAtleastOnce)
        {
            if (ReferenceEquals(networkObject, null))
            {
                return;
            }

            if (!networkObject.IsServer())
            {
                return;
            }
            
            if (UnitySingleton<WorldManager>.InstanceExists)
            {
                if (UnitySingleton<WorldManager>.GetRawInstance().IsChunkLoaded(currentChunkPosition))
                {
                    bTriggerPendDestroy = false;
                }
                else
                {
                    if (!bTriggerPendDestroy)
                    {
                        bTriggerPendDestroy = true;
                        timeSinceTriggeredPendDestroy = Time.time;
                    }
                    else
                    {
                        if (Time.time - timeSinceTriggeredPendDestroy >= 0.2f)
                        {
                            timeSinceTriggeredPendDestroy = Time.time;
                            OnPreDestroy();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Server-side release of the pin created by OnCurrentChunkUnloaded once the chunk is back.
    /// </summary>
    private void OnCurrentChunkLoaded(Vector2Int chunkPos)
    {
        if (networkObject != null)
        {
            if (networkObject.IsServer())
            {
                if (physicsHolder)
                {
                    Destroy(physicsHolder);
                    physicsHolder = null;
                }
            }
        }
    }
    
    /// <summary>
    /// For objects kept outside the chunk system, it pins the first child rigidbody with a
    /// FixedJoint to a kinematic holder, so the body is held in place while its chunk is unloaded.
    /// The Unity null check on this covers a callback arriving after destruction; only one holder
    /// is ever created.
    /// </summary>
    private void OnCurrentChunkUnloaded(Vector2Int chunkPos)
    {
        if (networkObject != null)
        {
            if (networkObject.IsServer())
            {
                if(this)
                {
                    if(!bAllowedSceneChanged)
                    {
                        Rigidbody rb = GetComponentInChildren<Rigidbody>();
                        if(rb)
                        {
                            if (!physicsHolder && bUsePhysicsHolder)
                            {
                                physicsHolder = new GameObject("Physics Holder");

                                // The holder sits at the tracked transform's origin with identity
                                // rotation, so the joint anchors the body where it currently is.
                                physicsHolder.transform.parent = transform;
                                physicsHolder.transform.localPosition = Vector3.zero;
                                physicsHolder.transform.localRotation = Quaternion.identity;

                                Rigidbody holderRb = physicsHolder.AddComponent<Rigidbody>();
                                if (holderRb)
                                {
                                    holderRb.isKinematic = true;
                                }

                                FixedJoint joint = physicsHolder.AddComponent<FixedJoint>();
                                if (joint)
                                {
                                    joint.connectedBody = rb;
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A handler returns false to veto destruction.
    /// </summary>
    public delegate bool OnPreDestory(HawkNetworkBehaviour networkBehaviour);
    public event OnPreDestory onPreDestory;

    /// <summary>
    /// With no subscribers it destroys directly. Otherwise every handler is called, even after one
    /// has vetoed, and destruction happens only if all return true. Example: handlers returning
    /// true, false, true leave bCancelled true, so the object survives until the next 0.2 second
    /// retry.
    /// </summary>
    private void OnPreDestroy()
    {
        if (onPreDestory == null)
        {
            networkObject.Destroy();
        }
        else
        {
            bool bCancelled = false;
            foreach (OnPreDestory function in onPreDestory.GetInvocationList())
            {
                bCancelled |= !function(networkObject.GetNetworkBehaviour());
            }

            if(!bCancelled)
                networkObject.Destroy();
        }
    }
    
    /// <summary>
    /// Subscribed while the target chunk scene is not yet available. When the world reports that
    /// chunk loaded, it unsubscribes and reruns the chunk update with the check bypassed, so the
    /// scene move and replacement happen then.
    /// </summary>
    private void WaitForSceneChunkLoad(Vector2Int chunk)
    {
        if (chunk == currentChunkPosition)
        {
            UnitySingleton<WorldManager>.Instance.onSceneChunkLoaded -= WaitForSceneChunkLoad;
            if (this)
            {
                UpdateChunkPosition(true, true);
            }
        }
    }

    public void ForceReplacement()
    {
        OnReplacementCheck();
    }
    
    private void OnReplacementCheck()
    {
        if (IsAllowedToBeReplaced())
        {
            RespawnObject_Internal();
        }
    }

    /// <summary>
    /// Server only. It duplicates this object's network prefab at the given pose, defaulting to the
    /// GameObject's own position and rotation. When the spawn completes, it marks the duplicate,
    /// updates its chunk, hands state over through OnReplacement, and destroys this object 5
    /// seconds later. On failure it only logs.
    /// </summary>
    public void RespawnObject_Internal(Action<HawkNetworkBehaviour> onRespawned = null, Vector3? position = null, Quaternion? rotation = null)
    {
        if (!HawkNetworkManager.DefaultInstance.IsServer()) return;

        bTriggerForceReplacement = true;
        
        if (!ReferenceEquals(networkObject, null) && networkObject.GetNetworkBehaviour())
        {
            // Set before the asynchronous duplicate completes, so repeated grabs or chunk
            // crossings in the meantime cannot start a second replacement.
            bReplaced = true;

            if (position == null)
            {
                position = gameObject.transform.position;
            }

            if (rotation == null)
            {
                rotation = gameObject.transform.rotation;
            }

            NetworkPrefab.DuplicateNetworkPrefab(networkObject.GetNetworkBehaviour(), replacementObject =>
            {
                if (replacementObject)
                {
                    onRespawned?.Invoke(replacementObject);
                    WorldDynamicObject replacementWDO = replacementObject.GetComponent<WorldDynamicObject>();
                    // Marking comes before the duplicate's chunk update, so that update treats it
                    // as non-original: it may move into the chunk scene and is never itself
                    // replaced.
                    replacementWDO.MarkReplacement();
                    replacementWDO.UpdateChunkPosition();
                    HawkNetworkObject replacementNetworkObject = replacementWDO.networkObject;
                    OnReplacement(replacementNetworkObject);
                            
                    // The original is already deactivated by OnReplacement; the delay only
                    // postpones its network destruction.
                    networkObject.Destroy(5f);
                }
                else
                {
                    if (this && gameObject)
                        Debug.LogError("Failed to replace GameObject " + gameObject.name, gameObject);
                }
            }, position, rotation, null, true, true, false, true);
        }
        else
        {
            Debug.LogError("NetworkObject for " + gameObject.name + " is null. Please ensure InitNetworkObject is called");
        }   
    }

    public delegate void OnReplacementCallback(HawkNetworkObject replacementObject);

    public event OnReplacementCallback onReplacement;
    
    /// <summary>
    /// Runs on the server from the duplicate callback and on other peers through
    /// ClientReplaceObject. It copies scale, pose and rigidbody state onto the replacement, hides
    /// this object, then raises onReplacement.
    /// </summary>
    public void OnReplacement(HawkNetworkObject replacementNetworkObject)
    {
        // The RPC is sent only where the replacement reports IsServer, so peers running this from
        // the RPC do not send it again.
        if (replacementNetworkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_REPLACE_OBJECT, RPCRecievers.Others, replacementNetworkObject.GetNetworkID());
        }

        HawkNetworkBehaviour replacementNetworkBehaviour = replacementNetworkObject.GetNetworkBehaviour();
        if (!replacementNetworkBehaviour) return;
        if (this && gameObject)
        {
            replacementNetworkBehaviour.gameObject.transform.localScale = gameObject.transform.localScale;
            replacementNetworkBehaviour.gameObject.transform.position = gameObject.transform.position;
            replacementNetworkBehaviour.gameObject.transform.rotation = gameObject.transform.rotation;

            Rigidbody[] rigidbodies = gameObject.GetComponentsInChildren<Rigidbody>();
            Rigidbody[] replacementRigidbodies = replacementNetworkBehaviour.GetComponentsInChildren<Rigidbody>();

            // Rigidbodies are paired by their GetComponentsInChildren order, so the state is
            // copied only when both hierarchies hold the same number.
            if (rigidbodies.Length != replacementRigidbodies.Length)
            {
                Debug.LogWarning("Something went wrong with Replacing Objects " + typeof(WorldDynamicObject)?.ToString(), gameObject);
            }
            else
            {
                for (int i = 0; i < rigidbodies.Length; i++)
                {
                    var rb = rigidbodies[i];
                    var replacementRb = replacementRigidbodies[i];

                    if (!rb || !replacementRb) continue;

                    // Both the transform and the Rigidbody pose are set, so the replacement is
                    // placed correctly whether or not physics has synced the transform yet.
                    replacementRb.transform.position = rb.transform.position;
                    replacementRb.transform.rotation = rb.transform.rotation;

                    replacementRb.position = rb.position;
                    replacementRb.rotation = rb.rotation;
                    replacementRb.mass = rb.mass;
                    replacementRb.velocity = rb.velocity;
                    replacementRb.angularDrag = rb.angularDrag;
                    replacementRb.angularVelocity = rb.angularVelocity;
                }
            }

            gameObject.SetActive(false);
        }

        onReplacement?.Invoke(replacementNetworkObject);
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        // Grabbing an original scene object swaps it for a network-spawned duplicate, subject to
        // IsAllowedToBeReplaced.
        ForceReplacement();
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
    }

    public bool IsGrabbable()
    {
        return true;
    }

    public void MarkReplacement()
    {
        bOrignalObject = false;
    }
    
    public void SetUsePhysicsHolder(bool bUsePhysicsHolder)
    {
        this.bUsePhysicsHolder = bUsePhysicsHolder;
    }

    public Transform GetWorldTransform()
    {
        return transform;
    }

    /// <summary>
    /// Computed fresh from the transform, so it can differ from the recorded chunk until the next
    /// update.
    /// </summary>
    public Vector2Int GetCurrentChunkPosition()
    {
        return WorldManager.WorldToChunkSpace(transform.position);
    }

    /// <summary>
    /// True only on the server, for an original that has not started a replacement and has the
    /// move-scene option on; any duplicate, or any object with either flag off, returns false.
    /// </summary>
    public bool IsAllowedToBeReplaced()
    {
        if (!HawkNetworkManager.DefaultInstance.IsServer()) return false;
        if (!bIsAllowedToBeReplaced) return false;
        if(bOrignalObject && !bReplaced && bMoveSceneOnChunkChanged) return true;
        return false;
    }

    public void SetMoveSceneOnChunkChanged(bool bMoveSceneOnChunkChanged)
    {
        this.bMoveSceneOnChunkChanged = bMoveSceneOnChunkChanged;
    }

    /// <summary>
    /// Applies the new mode immediately: it reruns the load or unload handler to add or remove the
    /// physics pin. If the tracked transform is the hierarchy root, it then moves the object to the
    /// active scene when leaving the chunk system, or into the chunk scene when rejoining. On
    /// rejoining, only duplicates are moved.
    /// </summary>
    public void SetAllowedSceneChanged(bool bAllowedSceneChanged)
    {
        this.bAllowedSceneChanged = bAllowedSceneChanged;
        if (networkObject != null)
        {
            if (networkObject.GetNetworkBehaviour() is PlayerCharacter || networkObject.GetNetworkBehaviour() is StaticObject) return;
            
            if (UnitySingleton<WorldManager>.GetRawInstance())
            {
                if (UnitySingleton<WorldManager>.GetRawInstance().IsChunkLoaded(currentChunkPosition))
                {
                    OnCurrentChunkLoaded(currentChunkPosition);
                }
                else
                {
                    OnCurrentChunkUnloaded(currentChunkPosition);
                }
            }
            
            if (UnitySingleton<WorldManager>.InstanceExists)
            {
                Transform root = gameObject.transform.root;
                if (!root || root == transform)
                {
                    Scene scene;
                    if (!bAllowedSceneChanged)
                    {
                        scene = SceneManager.GetActiveScene();
                        SceneManager.MoveGameObjectToScene(gameObject, scene);
                    }
                    else
                    {
                        scene = UnitySingleton<WorldManager>.GetRawInstance().GetSceneByChunk(currentChunkPosition);
                        if (scene.IsValid())
                        {
                            if (!bOrignalObject)
                            {
                                SceneManager.MoveGameObjectToScene(gameObject, scene);
                            }
                        }
                    }
                }
            }
        }
    }

    public bool IsMoveSceneOnChunkChanged()
    {
        return bMoveSceneOnChunkChanged;
    }

    public bool IsAllowedSceneChange()
    {
        return bAllowedSceneChanged;
    }

    public bool IsOrignalObject()
    {
        return bOrignalObject;
    }

    public bool IsReplaced()
    {
        return bReplaced;
    }

    public delegate void OnChangedChunkPosition(WorldDynamicObject worldDynamicObject, Vector2Int previousChunkPosition, Vector2Int newChunkPosition);

    public event OnChangedChunkPosition onChangedChunkPosition;

    /// <summary>
    /// Reads the replacement's network ID. If this object is still active, it waits until that
    /// network object exists locally before applying the same handover.
    /// </summary>
    private void ClientReplaceObject(HawkNetReader reader, HawkRPCInfo info)
    {
        uint networkID = reader.ReadUInt32();
        if (gameObject.activeInHierarchy)
        {
            StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkID, networkObject =>
            {
                OnReplacement(networkObject.networkObject);
            }));
        }
    }
    
    /// <summary>
    /// Editor Reset adds the transform sync component and, when the move-scene option is on, the
    /// chunk sorter, each only if missing.
    /// </summary>
    void Reset()
    {
        if(GetComponent<HawkTransformSync>() == null)
        {
            gameObject.AddComponent<HawkTransformSync>();
        }

        if (bMoveSceneOnChunkChanged)
        {
            if(GetComponent<ToolChunkSorter>() == null)
            {
                gameObject.AddComponent<ToolChunkSorter>();
            }
        }
    }
}
