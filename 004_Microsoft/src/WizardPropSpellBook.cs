/*
 * A spell book prop: after a player interacts with it, it is anchored to the ground, opens on
 * every peer with a randomly chosen spell, spawns that spell as a networked prefab and closes when
 * the spell finishes. The client's interaction reaches the server as an RPC, and ServerSimulate
 * then runs deploy, open, wait for the open animation, and cast. The open state, spell index and a
 * timestep travel in one RPC so every peer plays the same animation and FX. The spell calls
 * ServerCloseBook back, and the close animation's event releases the ground joint.
 */
using System.Collections;
using HawkNetworking;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.AddressableAssets;

/// <summary>
/// Pairs a spell prefab with the particle effect played while the book is open for that spell;
/// spellIndex selects the entry.
/// </summary>
[System.Serializable]
internal class WizardPropSpellBookData
{
    public AssetReference spellPrefab;
    public BaseParticleInstance bookOpenFXInstance;
}

public class WizardPropSpellBook : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_SET_BOOK_OPEN;
    private byte RPC_SERVER_INTERACT;
    [SerializeField] private float groundCheckDistance = 1f;
    [SerializeField] private WizardPropSpellBookData[] spellPrefabs;
    [SerializeField] private Transform spellSpawnPoint;
    [SerializeField] private ActionInteractBasic actionInteract;
    [SerializeField] private new Animation animation;
    [SerializeField] private AnimationClip openAnimation;
    [SerializeField] private AnimationClip closeAnimation;
    [SerializeField] private Renderer[] rendererBounds;
    /// <summary>
    /// Open state as last applied by ClientSetBookOpen; the server reads it to reject interactions
    /// and to skip open or close requests that would change nothing.
    /// </summary>
    private bool bOpen;
    private Coroutine castSpellCoroutine;
    private Joint joint;
    private int groundMask;
    private WizardPropSpellBookSpell currentSpell;
    /// <summary>
    /// True while an asynchronous spell spawn is pending; it blocks a second spawn and keeps the
    /// book open until the callback runs.
    /// </summary>
    private bool bSpawningSpell;
    private int spellIndex;
    private ulong bookOpenTimestep;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_BOOK_OPEN =
            networkObject.RegisterRPC(ClientSetBookOpen, RPCValidateMask.Server);
        RPC_SERVER_INTERACT = networkObject.RegisterRPC(ServerInteract);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        actionInteract.onInteract += OnInteract;
        actionInteract.isAllowedToInteract.AddCallback(IsAllowedToInteract);
        groundMask = LayerMask.GetMask(new[]
            { "World", "WorldLarge", "Terrain", "Building", "Default", "Vehicle" });
    }

    void OnDisable()
    {
        if (currentSpell)
        {
            currentSpell.networkObject.Destroy();
        }
    }

    void OnInteract(PlayerController controller)
    {
        networkObject.SendRPC(RPC_SERVER_INTERACT, RPCRecievers.Server);
    }

    /// <summary>
    /// Passed to the spell as its close callback; closes the book and destroys the spell if one is
    /// still referenced.
    /// </summary>
    void ServerCloseBook()
    {
        ServerSetBookOpen(false);
        if (currentSpell)
        {
            currentSpell.networkObject.Destroy();
        }
    }

    void ServerSetBookOpen(bool bOpen)
    {
        if (this.bOpen == bOpen) return;
        if (networkObject == null || !networkObject.IsServer()) return;
        // Closing reuses the current index so clients stop the right FX, and opening picks a new
        // one. Random.Range with ints excludes the upper bound, so with 3 prefabs the index is 0,
        // 1 or 2.
        byte overrideSpellIndex = (byte)spellIndex;
        if (bOpen)
        {
            overrideSpellIndex = (byte)Random.Range(0, spellPrefabs.Length);
        }

        // The server timestep goes first so clients can discard stale messages; the write order
        // must match the read order in ClientSetBookOpen.
        networkObject.SendRPC(RPC_CLIENT_SET_BOOK_OPEN, RPCRecievers.All,
            HawkNetworkManager.DefaultInstance.GetTimestep(), bOpen, overrideSpellIndex);
    }

    void ServerCastSpell()
    {
        if (networkObject == null || !networkObject.IsServer()) return;
        if (!gameObject.activeInHierarchy) return;
        if (bSpawningSpell) return;
        if (spellPrefabs != null && spellPrefabs.Length != 0 && spellIndex < spellPrefabs.Length)
        {
            AssetReference spellReference = spellPrefabs[spellIndex].spellPrefab;

            if (spellReference != null && spellReference.RuntimeKeyIsValid())
            {
                bSpawningSpell = true;
                if (!spellSpawnPoint) spellSpawnPoint = transform;
                // Spawning is asynchronous: the callback clears the pending flag and hands the
                // spell this book and ServerCloseBook, or destroys the spawned object if it has no
                // spell component.
                NetworkPrefab.SpawnNetworkPrefab(spellReference, x =>
                    {
                        bSpawningSpell = false;
                        if (x)
                        {
                            WizardPropSpellBookSpell comp = x.GetComponent<WizardPropSpellBookSpell>();
                            if (comp)
                            {
                                currentSpell = comp;
                                currentSpell.ServerSetSpellBook(this, ServerCloseBook);
                            }
                            else
                            {
                                x.networkObject.Destroy();
                            }
                        }
                    }, spellSpawnPoint.position, spellSpawnPoint.rotation, null, true, true, false,
                    true);
            }
        }

        // If no spawn was started (no prefabs, an index out of range or an invalid reference), the
        // book closes right away instead of staying open.
        if (!bSpawningSpell)
        {
            ServerCloseBook();
        }
    }

    IEnumerator ServerSimulate()
    {
        if (animation.isPlaying)
        {
            yield return new WaitUntil(() => !animation.isPlaying);
        }

        ServerSetDeployed(true);
        ServerSetBookOpen(true);
        // Waits one frame so that isPlaying is not checked in the same frame the open is
        // requested, before the open animation has had a chance to start.
        yield return null;

        yield return new WaitUntil(() => !animation.isPlaying);

        ServerCastSpell();
    }

    // Called by `WizardPropSpellBookAnimationEventRedirect` child component in the model (asset).
    [UsedImplicitly]
    internal void AnimationEvent_OnBookClosed()
    {
        // Releases the ground anchor when the close animation reaches its event; ServerSetDeployed
        // ignores the call on non-server peers.
        ServerSetDeployed(false);
    }

    // Called by `WizardPropSpellBookAnimationEventRedirect` child component in the model (asset).
    [UsedImplicitly]
    internal void AnimationEvent_FXMagic()
    {
        if (spellPrefabs.Length != 0 && spellIndex < spellPrefabs.Length)
        {
            spellPrefabs[spellIndex].bookOpenFXInstance.Play();
        }
    }

    void ServerSetDeployed(bool bDeployed)
    {
        DynamicObject dynamicObject = GetComponent<DynamicObject>();

        if (networkObject.IsServer())
        {
            if (bDeployed)
            {
                if (dynamicObject)
                {
                    dynamicObject.ForceUngrabAll();
                }

                Ray ray = new Ray(transform.position, Vector3.down);
                if (rendererBounds.Length != 0)
                {
                    Bounds bounds = rendererBounds[0].bounds;
                    for (int i = 1; i < rendererBounds.Length; i++)
                    {
                        bounds.Encapsulate(rendererBounds[i].bounds);
                    }

                    if (Physics.Raycast(ray, out RaycastHit hitInfo,
                            Mathf.Infinity, groundMask, QueryTriggerInteraction.Ignore))
                    {
                        // Raises the book by its merged renderer half-height plus 0.05 above the
                        // hit point; for example, extents.y of 0.3 puts the pivot 0.35 above the
                        // ground.
                        transform.position = hitInfo.point + Vector3.up * (bounds.extents.y + 0.05f);
                        Quaternion alignRotation = Quaternion.FromToRotation(Vector3.up, hitInfo.normal);
                        transform.rotation = alignRotation;
                        if (joint)
                        {
                            Destroy(joint);
                        }

                        // All six motions are locked; with no connected body the joint pins the
                        // book in world space, and if the ground has a rigidbody the book is
                        // locked to it instead.
                        joint = gameObject.AddComponent<ConfigurableJoint>();
                        ConfigurableJoint cj = ((ConfigurableJoint)joint);
                        cj.xMotion = cj.yMotion = cj.zMotion = cj.angularXMotion = cj.angularYMotion =
                            cj.angularZMotion = ConfigurableJointMotion.Locked;
                        cj.swapBodies = true;
                        if (hitInfo.rigidbody)
                        {
                            cj.enableCollision = true;
                            cj.connectedBody = hitInfo.rigidbody;
                        }
                    }
                }
            }
            else
            {
                if (joint)
                {
                    Destroy(joint);
                }
            }
        }
    }

    void ServerInteract(HawkNetReader reader, HawkRPCInfo info)
    {
        // Interactions are ignored while the book is open; otherwise any running sequence is
        // stopped before a new one starts, so only one ServerSimulate runs at a time.
        if (bOpen) return;
        if (castSpellCoroutine != null)
        {
            StopCoroutine(castSpellCoroutine);
        }

        castSpellCoroutine = StartCoroutine(ServerSimulate());
    }

    void ClientSetBookOpen(HawkNetReader reader, HawkRPCInfo info)
    {
        ulong ts = reader.ReadUInt64();
        // A message whose timestep is not newer than the last applied one is dropped, so a late or
        // repeated open/close message cannot undo a newer state.
        if (ts <= bookOpenTimestep) return;
        bookOpenTimestep = ts;
        if (spellPrefabs.Length != 0 && spellIndex < spellPrefabs.Length)
        {
            spellPrefabs[spellIndex].bookOpenFXInstance.Stop();
        }

        bOpen = reader.ReadBoolean();
        spellIndex = reader.ReadByte();
        if (animation)
        {
            if (bOpen)
            {
                if (openAnimation)
                {
                    animation.PlayQueued(openAnimation.name);
                }
            }
            else
            {
                if (closeAnimation)
                {
                    animation.PlayQueued(closeAnimation.name);
                }
                if (spellPrefabs.Length != 0 && spellIndex < spellPrefabs.Length)
                {
                    spellPrefabs[spellIndex].bookOpenFXInstance.Stop();
                }
            }
        }
    }

    public Transform GetSpellSpawnTransform()
    {
        if (!spellSpawnPoint)
        {
            spellSpawnPoint = transform;
        }

        return spellSpawnPoint;
    }

    /// <summary>
    /// Interaction requires that no animation is playing, the book is closed and ground lies within
    /// groundCheckDistance below the book's position.
    /// </summary>
    bool IsAllowedToInteract(PlayerController controller)
    {
        if (animation.isPlaying) return false;
        if (bOpen)
        {
            return false;
        }

        if (Physics.Raycast(new Ray(transform.position, Vector3.down),
                groundCheckDistance, groundMask, QueryTriggerInteraction.Ignore))
        {
            return true;
        }

        return false;
    }

    void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        Gizmos.DrawLine(transform.position, transform.position + Vector3.down * groundCheckDistance);
    }
}
