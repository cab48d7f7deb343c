/*
 * Jelly blob that slows players inside it and shrinks away as water particles hit it. The server
 * counts hits in a byte health and sends the value by RPC. Every peer then animates the scale
 * toward the new value over one second. At zero, the blob plays an effect, deactivates itself and
 * raises onJellyCleared, which SewerVillageJellyBridgeMachine and SewerVillageJellyTap listen to.
 */
using FMODUnity;
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SewerVillageJellyBlob : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_SET_HEALTH;

    /// <summary>
    /// Raised on each peer when the blob's scale reaches zero and it deactivates.
    /// </summary>
    public Action onJellyCleared;

    [SerializeField] private WobblyPlayerCharacterTriggerNonNetworked trigger;
    [SerializeField] private BaseParticle shrinkingFX;
    [SerializeField] private BaseParticleInstance finishedFX;
    [SerializeField] private Transform overrideShrinkTransform;
    /// <summary>
    /// Starting hit count, copied into startHealth at network start. Scale is always health divided
    /// by that value.
    /// </summary>
    [SerializeField] private byte health = 100;

    private byte startHealth;
    private float currentHealth;

    private Vector3 startScale;
    private Coroutine updateHealthCoroutine, updateHealthVisualCoroutine;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_HEALTH = networkObject.RegisterRPC(ClientSetHealth);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Without an override, the blob's own transform is scaled.
        if (!overrideShrinkTransform)
            overrideShrinkTransform = transform;

        startHealth = health;
        startScale = overrideShrinkTransform.localScale;
        currentHealth = startHealth;
        trigger.onServerPlayerEnter += OnServerPlayerEnter;
        trigger.onServerPlayerExit += OnServerPlayerExit;
    }

    private void OnDestroy()
    {
        // Players still inside would never get an exit event, so their slowdown is released here.
        foreach (PlayerCharacter playerCharacter in trigger.GetOverlappingPlayers())
        {
            if (playerCharacter)
                OnServerPlayerExit(playerCharacter);
        }
    }

    private void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        // Only the first lock applies the 0.4 speed multiplier; later locks from other overlapping
        // blobs only add to the count.
        if (!playerCharacter.gameObject.GetComponent<SewerVillageJellyBlobSpeedLock>())
        {
            PlayerCharacterMovement movement = playerCharacter.GetPlayerCharacterMovement();

            if (movement)
                movement.SetSpeedMultiplier(0.4f);
        }

        playerCharacter.gameObject.AddComponent<SewerVillageJellyBlobSpeedLock>();
    }

    /// <summary>
    /// Each lock counts one blob the player is in. Destroy takes effect at frame end, so
    /// locks.Length still includes the one removed. For example, inside two blobs, leaving one sees
    /// 2 and keeps the slowdown, and leaving the last sees 1 and restores speed 1.
    /// </summary>
    private void OnServerPlayerExit(PlayerCharacter playerCharacter)
    {
        var locks = playerCharacter.gameObject.GetComponentsInChildren<SewerVillageJellyBlobSpeedLock>();

        if (locks == null)
            return;

        if (locks.Length == 0)
            return;

        Destroy(locks[0]);

        if (locks.Length == 1)
        {
            PlayerCharacterMovement movement = playerCharacter.GetPlayerCharacterMovement();

            if (movement)
                movement.SetSpeedMultiplier(1);
        }
    }

    private void OnParticleCollision(GameObject other)
    {
        if (networkObject == null)
            return;

        if (!networkObject.IsServer())
            return;

        IWaterDamage waterDamage = other.GetComponentElseParent<IWaterDamage>();

        if (waterDamage != null && waterDamage.IsActualWater())
        {
            if (health > 0)
            {
                // Each water particle hit removes one point. Once health falls below 40 percent of
                // the start it snaps to zero. With 100, 60 hits leave 40, which is not below 0.4,
                // and the 61st hit gives 39 and then 0.
                health -= 1;

                if ((float)health / startHealth < 0.4f) // finishing the job.
                    health = 0;

                // Hits within one frame share one pending coroutine, so only one RPC goes out per
                // frame.
                if (updateHealthCoroutine == null)
                    updateHealthCoroutine = StartCoroutine(ServerUpdateHealth());
            }
        }
    }

    /// <summary>
    /// Sends the batched health a frame later. Zero is sent reliably along with a delayed network
    /// destroy, because the final value must arrive; other values are sent unreliably.
    /// </summary>
    private IEnumerator ServerUpdateHealth()
    {
        yield return null;

        if (health <= 0)
        {
            networkObject.Destroy(5);
            networkObject.SendRPC(RPC_CLIENT_SET_HEALTH, RPCRecievers.All, health);
        }
        else
        {
            networkObject.SendRPCUnreliable(RPC_CLIENT_SET_HEALTH, RPCRecievers.All, health);
        }

        updateHealthCoroutine = null;
    }

    /// <summary>
    /// Lerps currentHealth from the old value to the new one over one second and rescales each
    /// frame. For example, going from 80 to 60 at 0.5 seconds shows 70, which is 0.7 of the start
    /// scale. The last step has fraction above 1, and Lerp clamps it to the target.
    /// </summary>
    private IEnumerator UpdateHealthEnumerator(float fromHealth, byte toHealth)
    {
        const float time = 1;
        float timer = Time.time;
        float fraction = 0;

        if (shrinkingFX)
            shrinkingFX.Play();

        while (fraction <= 1)
        {
            yield return null;
            fraction = (Time.time - timer) / time;

            float health = Mathf.Lerp(fromHealth, toHealth, fraction);
            currentHealth = health;

            UpdateVisual(health);
        }

        if (shrinkingFX)
            shrinkingFX.Stop();

        if (currentHealth <= 0)
            OnFinished();
    }

    /// <summary>
    /// Scale follows health divided by startHealth, and reaching zero finishes the blob.
    /// </summary>
    private void UpdateVisual(float health)
    {
        float fraction = (float)health / startHealth;
        overrideShrinkTransform.localScale = startScale * fraction;

        if (fraction <= 0)
            OnFinished();
    }

    private void OnFinished()
    {
        finishedFX.PopPlayPush();
        // Deactivating the object also stops its running coroutines.
        gameObject.SetActive(false);
        this.onJellyCleared?.Invoke();
    }

    private void ClientSetHealth(HawkNetReader reader, HawkRPCInfo info)
    {
        if (updateHealthVisualCoroutine != null)
            StopCoroutine(updateHealthVisualCoroutine);

        // Coroutines can't start on an inactive object, so an inactive blob takes the value at
        // once without animating.
        if (gameObject.activeInHierarchy)
        {
            byte val = reader.ReadByte();
            updateHealthVisualCoroutine = StartCoroutine(UpdateHealthEnumerator(currentHealth, val));
            health = val;
        }
        else
        {
            currentHealth = health = reader.ReadByte();
            UpdateVisual(currentHealth);
        }
    }
}
