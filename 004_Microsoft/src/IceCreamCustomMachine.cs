/*
 * Server-driven topping machine that applies sprinkles and sauce from one of several presets. Use
 * on the server checks the index, the in-use flag and a cooldown, then broadcasts the index. Every
 * receiver selects that preset's particle, sets the cooldown from it and triggers the "tUse"
 * animation. Animation_Play_Particle plays the particle and, on the server, applies toppings one
 * second later to whatever is inside the collision sphere. Animation_End clears the in-use flag so
 * the machine can be used again.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class IceCreamCustomMachine : HawkNetworkBehaviour
{
    [SerializeField]
    private IceCreamCustomData[] customsData;
    [SerializeField]
    private Transform collisionTransform;
    [SerializeField]
    private float collisionRadius = 1f;

    [SerializeField]
    private Animator animator;

    /// <summary>
    /// Cooldown in seconds, taken from the selected particle's longest duration and measured from
    /// time, which is stamped when the particle starts. Example: a 2.5 s particle started at t = 10
    /// means Use is accepted again from t = 12.5.
    /// </summary>
    private float delayNext;
    private float time;

    /// <summary>
    /// Set by the server in Use and cleared in Animation_End, so a second Use during the animation
    /// is rejected.
    /// </summary>
    private bool bInUse;

    private BaseParticle nextParticle;
    private int nextIndex;

    private byte RPC_CLIENT_USE;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_USE = networkObject.RegisterRPC(ClientUse);
    }

    private void Animation_End()
    {
        bInUse = false;
    }

    /// <summary>
    /// nextIndex is set only by the server's Use, which matches the server-only coroutine that
    /// reads it.
    /// </summary>
    private void Animation_Play_Particle()
    {
        time = Time.time;

        if (nextParticle)
        {
            nextParticle.Play();
        }
        
        if (networkObject is not null && networkObject.IsServer())
        {
            StartCoroutine(ApplySprinkles(nextIndex));
        }
    }

    public void Use(int index)
    {
        // Bounds are checked before the network check, so a negative or too-large index is
        // rejected on any peer.
        if (customsData == null || index < 0 || customsData.Length == 0 || customsData.Length <= index)
        {
            return;
        }

        if (networkObject is null || !networkObject.IsServer())
            return;

        if (bInUse)
            return;

        if (Time.time - time < delayNext)
            return;

        nextIndex = index;

        bInUse = true;
        // Sent to all receivers, so the server also runs ClientUse and sets its own particle and
        // cooldown.
        networkObject.SendRPC(RPC_CLIENT_USE, RPCRecievers.All, (byte)index);
    }

    private IEnumerator ApplySprinkles(int index)
    {
        // Waits one second after the particle starts, then samples what is inside the sphere at
        // that moment.
        yield return new WaitForSeconds(1f);

        if (collisionTransform)
        {
            Collider[] cols = Physics.OverlapSphere(collisionTransform.position, collisionRadius, LayerMask.GetMask(new string[] { "DynamicObject", "Ragdoll", "Default"}) , QueryTriggerInteraction.Ignore);

            HashSet<IceCreamScoopRenderer> iceCreamScoopRenderers = new HashSet<IceCreamScoopRenderer>();
            HashSet<CharacterCustomize> characterCustomizes = new HashSet<CharacterCustomize>();
            for (int iIndex = 0; iIndex < cols.Length; iIndex++)
            {
                var col = cols[iIndex];

                // A collider counts as a scoop first. Only colliders without a scoop renderer are
                // checked for a character. The HashSets keep an object with several colliders from
                // being processed more than once.
                var iceCreamScoopRenderer = col.GetComponentElseParent<IceCreamScoopRenderer>();
                if (iceCreamScoopRenderer)
                {
                    iceCreamScoopRenderers.Add(iceCreamScoopRenderer);
                }
                else
                {
                    var characterCustomize = col.GetComponentElseParent<CharacterCustomize>();
                    if (characterCustomize)
                    {
                        characterCustomizes.Add(characterCustomize);
                    }
                }
            }

            IceCreamCustomData data = customsData[index];
            foreach (var iceCreamScoopRenderer in iceCreamScoopRenderers)
            {
                var iceCreamData = iceCreamScoopRenderer.GetIceCreamData();
                // Existing toppings are kept. Sprinkle fields are copied only onto a scoop without
                // sprinkles, and sauce fields only onto a scoop without sauce. Example: a scoop
                // that already has sprinkles, run through a sauce preset, gains only the sauce.
                if (!iceCreamData.bHasSprinkles)
                {
                    iceCreamData.bHasRainbowSprinkles = data.iceCreamData.bHasRainbowSprinkles;
                    iceCreamData.bHasSprinkles = data.iceCreamData.bHasSprinkles;
                    iceCreamData.customSprinklesColor = data.iceCreamData.customSprinklesColor;
                }

                if (!iceCreamData.bHasSauce)
                {
                    iceCreamData.bHasSauce = data.iceCreamData.bHasSauce;
                    iceCreamData.iceCreamSauceColor = data.iceCreamData.iceCreamSauceColor;
                }

                iceCreamScoopRenderer.SetIceCreamData(iceCreamData, true);
            }

            // Characters inside the sphere are tinted with the sauce colour only when the preset
            // has sauce.
            if (data.iceCreamData.bHasSauce)
            {
                foreach (var characterCustomize in characterCustomizes)
                {
                    characterCustomize.SetCharacterColor(data.iceCreamData.iceCreamSauceColor, true, 3f);
                }
            }
        }
    }

    private void ClientUse(HawkNetReader reader, HawkRPCInfo info)
    {
        byte index = reader.ReadByte();
        // The same bounds check as in Use, run again on each receiver against its own array.
        if (customsData == null || index < 0 || customsData.Length == 0 || customsData.Length <= index)
        {
            return;
        }
        var customdata = customsData[index];
        nextParticle = customdata.particle;

        // A preset without a particle leaves delayNext at its previous value.
        if (nextParticle)
        {
            delayNext = nextParticle.GetLongestDuration();
        }

        if (animator)
        {
            animator.SetTrigger("tUse");
        }
    }

    void OnDrawGizmosSelected()
    {
        if (collisionTransform)
        {
            Gizmos.color = Color.green;
            Gizmos.DrawWireSphere(collisionTransform.position, collisionRadius);
        }
    }
}
