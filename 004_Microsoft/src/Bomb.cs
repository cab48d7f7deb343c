/*
 * A grabbable bomb that lights a fuse on the server and explodes after a delay, with fuse and
 * explosion effects mirrored to clients by RPC. The fuse is lit when the last hand lets go (if
 * bSetOffOnceLetGo is set) or when Explode is called with ExplodeData. Fuse_Internal runs the fuse
 * coroutine at most once per instance. For a scene-placed object with a WorldDynamicObject, the
 * fuse goes to the replacement object instead of this one. Exploding plays the explosion particle,
 * hides the object and has the server destroy it one second later.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using FMODUnity;
using ModWobblyLife;

[DisallowMultipleComponent]
[RequireComponent(typeof(DynamicObject))]
public class Bomb : GrabStat, IGrabInteract, IModGrabbable, IExplode, IModExplode, HawkNetworking.IHawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_PLAY_FUSE;
    private byte RPC_CLIENT_EXPLODE;

    [SerializeField]
    private bool bSetOffOnceLetGo = true;
    [SerializeField]
    private BaseParticle fuseParticle;
    [SerializeField]
    private BaseParticle explosionParticle;
    [SerializeField]
    private float fuseTime = 6f;
    [SerializeField]
    private Animation fuseAnimation;
    [SerializeField]
    private AnimationClip fuseClip;

    /// <summary>
    /// Stored in NetworkStart; until then every server-only path returns early.
    /// </summary>
    HawkNetworking.HawkNetworkObject networkObject;

    #region HawkNetworkBehaviour
    #region RegisterRPC
    public void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        RPC_CLIENT_PLAY_FUSE = networkObject.RegisterRPC(ClientPlayFuse);
        RPC_CLIENT_EXPLODE = networkObject.RegisterRPC(ClientExplode);
    }
    #endregion
    #region NetworkStart
    public void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }
    #endregion
    #region NetworkPost
    public void NetworkPost(HawkNetworking.HawkNetworkObject networkObject)
    {
        
    }
    #endregion
    #endregion

    public void Explode(ExplodeData data)
    {
        // Fuse length scales with the blast radius, so a radius of 10 gives a 1 second fuse.
        Fuse(data.radius * 0.1f);
    }

    public void Explode()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        // Sent to Others only, because the server runs Explode_Internal itself right after.
        networkObject.SendRPC(RPC_CLIENT_EXPLODE, HawkNetworking.RPCRecievers.Others);
        Explode_Internal();
    }
    void Explode_Internal()
    {
        // Set here as well, so a bomb exploded directly cannot be fused again.
        bFuseActivated = true;
        // explosion particle
        if (explosionParticle)
        {
            explosionParticle.PlayAndDestroy();
        }
        if (fuseParticle)
        {
            fuseParticle.Stop();
        }
        // hide obj visually
        gameObject.SetActive(false);
        if (networkObject.IsServer())
        {
            networkObject.Destroy(1f);
        }
    }

    protected override void OnLastRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        base.OnLastRelease(character, handJoint);
        if (bSetOffOnceLetGo)
        {
            Fuse();
        }
    }
    bool bFuseActivated;
    void Fuse(float? fuseTimeOverride = null)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        if (bFuseActivated)
        {
            return;
        }
        if (!gameObject.activeInHierarchy)
        {
            return;
        }
        float fuseTime = this.fuseTime;
        if(fuseTimeOverride != null)
        {
            fuseTime = fuseTimeOverride.Value;
        }
        // Sent buffered to All, so the server also plays the fuse effects and peers that join
        // later see a lit fuse.
        networkObject.SendRPC(RPC_CLIENT_PLAY_FUSE, true, HawkNetworking.RPCRecievers.AllBuffered);
        if (networkObject.IsSceneNetworkObject())
        {
            WorldDynamicObject worldDynamicObject = GetComponent<WorldDynamicObject>();
            if (worldDynamicObject)
            {
                // The local fuseTime is captured so the replacement Bomb burns for the same
                // duration; this object is not fused itself.
                worldDynamicObject.onReplacement += (replacementNetworkObject) => {
                    HawkNetworking.HawkNetworkBehaviour behavour = replacementNetworkObject.GetNetworkBehaviour();
                    if (behavour)
                    {
                        Bomb bomb = behavour.GetComponent<Bomb>();
                        if (bomb)
                        {
                            bomb.Fuse_Internal(fuseTime);
                        }
                    }
                };
                worldDynamicObject.ForceReplacement();
                return;
            }
        }
        Fuse_Internal(fuseTime);
    }

    void Fuse_Internal(float fuseTime)
    {
        if (bFuseActivated)
        {
            return;
        }
        bFuseActivated = true;
        StartCoroutine(ExplodeFuseDelay(fuseTime));
    }
    
    IEnumerator ExplodeFuseDelay(float fuseTime)
    {
        yield return new WaitForSeconds(fuseTime);
        // Explode only acts on the server, which is where this coroutine was started.
        Explode();
        
        
    }

    #region RPCs
    void ClientExplode(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        Explode_Internal();
    }
    void ClientPlayFuse(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (fuseParticle)
        {
            fuseParticle.Play();
        }
        if(fuseAnimation && fuseClip)
        {
            fuseAnimation.Play(fuseClip.name);
        }
    }
    #endregion

    public GameObject GetGameObject()
    {
        return gameObject;
    }
}
