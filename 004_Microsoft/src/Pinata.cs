/*
 * A breakable target. Impacts from DynamicObjects wear down its health, each counted hit is
 * broadcast so every peer plays a hit particle, and reaching zero broadcasts a break that hides a
 * part, plays a break particle and fires onBroken. Particles popped from the ParticleManager are
 * remembered so that they are destroyed together with this object.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class Pinata : HawkNetworkSubBehaviour
{
    [SerializeField]
    private float health = 100.0f;
    [SerializeField]
    private GameObject hideOnBroken;
    [SerializeField]
    private BaseParticle hitParticlePrefab;
    [SerializeField]
    private Transform hitParticleTransform;
    [SerializeField]
    private BaseParticle brokenParticlePrefab;
    [SerializeField]
    private Transform brokenParticleTransform;
    private List<BaseParticle> particles;
    private bool bBroken;
    /// <summary>
    /// Time of the last counted impact, used for a 0.2 s cooldown.
    /// </summary>
    private float timeSinceLastImpact;
    private byte RPC_CLIENT_HIT;
    private byte RPC_CLIENT_BROKEN;
    public System.Action<Pinata> onBroken;
    public System.Action<Pinata> onHit;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_HIT = networkObject.RegisterRPC(ClientHit);
        RPC_CLIENT_BROKEN = networkObject.RegisterRPC(ClientBroken);
    }

    private void OnDestroy()
    {
        if (particles != null)
        {
            for (int i = 0; i < particles.Count; ++i)
            {
                if (particles[i])
                {
                    Destroy(particles[i].gameObject);
                }
            }
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        // Once health is spent, further collisions are ignored.
        if (health <= 0.0f)
        {
            return;
        }
        if (collision.collider.GetComponentElseParent<DynamicObject>())
        {
            float magnitude = collision.relativeVelocity.magnitude;
            // Impacts below 10 are ignored and stronger ones are capped at 20. For example,
            // starting at 100 health, hits of 15 and 30 leave 85 and then 65.
            if (magnitude >= 10.0f)
            {
                magnitude = Mathf.Clamp(magnitude, 0.0f, 20.0f);
                // A second impact within 0.2 s of the last counted one is dropped entirely,
                // including its damage.
                if (Time.time - timeSinceLastImpact >= 0.2f)
                {
                    timeSinceLastImpact = Time.time;
                    // Hit effects are sent unreliably, while the break uses a reliable RPC.
                    networkObject.SendRPCUnreliable(RPC_CLIENT_HIT, RPCRecievers.All);
                    health -= magnitude;
                    if (health <= 0.0f)
                    {
                        networkObject.SendRPC(RPC_CLIENT_BROKEN, true, (RPCRecievers)6);
                    }
                }
            }
        }
    }

    private void ClientBroken(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only a break sent by the host is accepted.
        if (!info.sender.IsHost)
        {
            return;
        }
        if (hideOnBroken)
        {
            hideOnBroken.SetActive(false);
        }
        if (brokenParticleTransform && brokenParticlePrefab)
        {
            BaseParticle particle = UnitySingleton<ParticleManager>.Instance.Pop(brokenParticlePrefab, SoundRoom.None);
            particle.transform.SetPositionAndRotation(brokenParticleTransform.position, brokenParticleTransform.rotation);
            particle.Play();
            if (particles == null)
            {
                particles = new List<BaseParticle>() { particle };
            }
            else
            {
                particles.Add(particle);
            }
        }
        // bBroken is set after the callback, so IsBroken still returns false inside onBroken
        // handlers.
        onBroken?.Invoke(this);
        bBroken = true;
    }

    private void ClientHit(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only the transform is checked up front; the popped particle itself is checked
        // afterwards.
        if (hitParticleTransform)
        {
            BaseParticle particle = UnitySingleton<ParticleManager>.Instance.Pop(hitParticlePrefab, SoundRoom.None);
            if (particle)
            {
                particle.transform.SetPositionAndRotation(hitParticleTransform.position, hitParticleTransform.rotation);
                particle.Play();
                if (particles == null)
                {
                    particles = new List<BaseParticle>() { particle };
                }
                else
                {
                    particles.Add(particle);
                }
            }
        }
        onHit?.Invoke(this);
    }

    public bool IsBroken()
    {
        return bBroken;
    }
}
