/*
 * Runs a cauldron puzzle. On the server, a trigger counts food carrying a colour prop, vanishes
 * each one, and broadcasts the new colour and count; when the count reaches the target, a
 * completion RPC fires the animator trigger. On every receiver the food RPC starts bubbling sound
 * and particles, plays a splash, and fades the liquid material toward the new colour over one
 * second. Animation_ServerSpawnKey hides the placeholder key and, on the server, spawns the real
 * key and unlocks the next room in the lock system found by GUID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class DreamKitchenCauldronPuzzle : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_SET_FOOD_ADDED;
    private byte RPC_CLIENT_COMPLETE;
    [SerializeField]
    private Animator animator;
    [SerializeField]
    private int amountOfFoodToComplete = 10;
    [SerializeField]
    private ColliderTriggerEvent colliderTrigger;
    [SerializeField]
    private Renderer liquidRenderer;
    [SerializeField]
    private Color currentLiquidColor;
    [SerializeField]
    private GameObject fakeKeyGameObject;
    [SerializeField]
    private AssetReference keyPrefab;
    [SerializeField]
    private string lockSystemGUID = "163e2015-6cce-4e76-b2ab-e1b707be6ca0";
    [SerializeField]
    private string nextRoomKey = "DiningRoom";

    [SerializeField]
    private BaseParticle splashParticlePrefab;
    [SerializeField]
    private Transform splashParticleTransform;

    [SerializeField]
    private SoundRoomData soundRoom;

    [SerializeField, EventRef]
    private string bubblingSound = "event:/Objects/DreamMission/Objects_DreamMission_Castle_Kitchen_Cauldron_Bubbling";
    [SerializeField]
    private BaseParticle mainBubblingParticleInstance;


    private int amountFoodAdded;
    /// <summary>
    /// Shader property id computed once and shared by all instances.
    /// </summary>
    static int Shader_PropertyID_LiquidColor = Shader.PropertyToID("_LiquidColour");

    /// <summary>
    /// Created in NetworkStart; ClientSetFoodAdded reads colours from it, so it relies on
    /// NetworkStart having run first.
    /// </summary>
    private MaterialPropertyBlock liquidPropertyBlock;
    private Coroutine interpolateLiquidColorCoroutine;

    private FMOD.Studio.EventInstance bubblingInstance;
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_FOOD_ADDED = networkObject.RegisterRPC(ClientSetFoodAdded, RPCValidateMask.Server);
        RPC_CLIENT_COMPLETE = networkObject.RegisterRPC(ClientComplete, RPCValidateMask.Server);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // Only the server listens for food entering, so counting and completion are decided in one
        // place.
        if (networkObject.IsServer())
        {
            colliderTrigger.onTriggerEnter.AddListener(OnColliderTriggerEnter);
        }

        // The block is created and seeded with the serialized starting colour only when none
        // exists yet.
        if (liquidPropertyBlock == null)
        {
            liquidPropertyBlock = new MaterialPropertyBlock();
            liquidPropertyBlock.SetColor(Shader_PropertyID_LiquidColor, currentLiquidColor);
            liquidRenderer.SetPropertyBlock(liquidPropertyBlock);
        }
    }


    protected override void OnDestroy()
    {
        base.OnDestroy();
        // The sound instance is created by the first food RPC, so it may not exist; when it does,
        // it fades out and goes back to the sound room manager before its handle is cleared.
        if (bubblingInstance.isValid())
        {
            bubblingInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, bubblingInstance);
            bubblingInstance.clearHandle();
        }
    }

    private void Animation_ServerSpawnKey()
    {
        // Without a network object or a placeholder key nothing happens. Clients only hide the
        // placeholder, while the server also spawns the real key at the placeholder's position and
        // rotation.
        if (networkObject == null)
        {
            return;
        }

        if (fakeKeyGameObject)
        {
            fakeKeyGameObject.gameObject.SetActive(false);
            if (networkObject.IsServer())
            {
                NetworkPrefab.SpawnNetworkPrefab(keyPrefab, null, fakeKeyGameObject.transform.position, fakeKeyGameObject.transform.rotation);

                // An invalid GUID or a missing lock system still spawns the key but unlocks no
                // room.
                if (Guid.TryParse(lockSystemGUID, out var guid))
                {
                    var guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(guid);
                    if (guidComponent)
                    {
                        var lockSystem = guidComponent.GetComponent<DreamCastleLockSystem>();
                        if (lockSystem)
                        {
                            lockSystem.Unlock(nextRoomKey);
                        }
                    }
                }
            }
        }
    }

    private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // Once complete, later food is ignored and is not vanished.
        if (amountFoodAdded >= amountOfFoodToComplete)
        {
            //We are completed no need to do anything else
            return;
        }

        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        // GetComponentInParent lets any child collider of a food object count; inactive food is
        // ignored.
        Food food = collider.GetComponentInParent<Food>();
        if (food && food.gameObject.activeInHierarchy)
        {
            // Food without a DreamKitchenCauldronProp on the same object as Food is neither
            // counted nor removed.
            var cauldronProp = food.GetComponent<DreamKitchenCauldronProp>();
            if (cauldronProp)
            {
                var foodColor = cauldronProp.GetColor();
                amountFoodAdded++;
                networkObject.SendRPC(RPC_CLIENT_SET_FOOD_ADDED, true, RPCRecievers.All, foodColor, (byte)amountFoodAdded);

                // With the default target of 10, the tenth item sends the food RPC with count 10
                // and then the completion RPC; the ninth or eleventh never triggers completion.
                if (amountFoodAdded == amountOfFoodToComplete)
                {
                    networkObject.SendRPC(RPC_CLIENT_COMPLETE, true, RPCRecievers.All);
                }
                // The ingredient is removed only after its colour and count have been broadcast.
                VanishComponent.VanishAndDestroy(cauldronProp.gameObject);
            }
        }
    }

    /// <summary>
    /// Fades from the colour the renderer currently shows to currentLiquidColor over one second.
    /// Because it reads the current block first, a restart in mid-fade continues from the partly
    /// blended colour.
    /// </summary>
    private IEnumerator InterpolateLiquidColor()
    {
        float startTime = Time.time;
        float valueOfTimeElapsed = 0;
        // Acts as a single check: a missing renderer ends the coroutine before the block is read.
        while (!liquidRenderer)
        {
            yield break;
        }
        liquidRenderer.GetPropertyBlock(liquidPropertyBlock);
        var startColor = liquidPropertyBlock.GetColor(Shader_PropertyID_LiquidColor);
        while (valueOfTimeElapsed <= 1)
        {
            yield return null;
            // Elapsed seconds over one second; the last frame can give a value just above 1, which
            // Color.Lerp clamps, so the fade ends exactly on the target colour.
            valueOfTimeElapsed = (Time.time - startTime) / (float)1;
            Color lerpedValue = Color.Lerp(startColor, currentLiquidColor, valueOfTimeElapsed);
            liquidRenderer.GetPropertyBlock(liquidPropertyBlock);
            liquidPropertyBlock.SetColor(Shader_PropertyID_LiquidColor, lerpedValue);
            liquidRenderer.SetPropertyBlock(liquidPropertyBlock);
        }
    }

    /// <summary>
    /// For the particle's longest duration, copies the liquid block's current colour into every
    /// particle system's start colour each frame; with a 2-second duration, the loop ends once
    /// elapsed time passes 2 seconds.
    /// </summary>
    private IEnumerator UpdateSplashingColour(BaseParticle baseParticle)
    {
        var duration = baseParticle.GetLongestDuration();
        float valueOfTimeElapsed = 0;
        float startTime = Time.time;
        while (valueOfTimeElapsed <= 1)
        {
            yield return null;
            valueOfTimeElapsed = (Time.time - startTime) / (float)duration;
            // A destroyed particle object is skipped, but the loop still runs until the duration
            // has passed.
            if (baseParticle)
            {
                var particleSystems = baseParticle.GetParticleSystems();
                Color lerpedValue = liquidPropertyBlock.GetColor(Shader_PropertyID_LiquidColor);
                foreach (var ps in particleSystems)
                {
                    var main = ps.main;
                    main.startColor = lerpedValue;
                }
            }
        }
    }

    private void ClientComplete(HawkNetReader reader, HawkRPCInfo info)
    {
        if (animator)
        {
            animator.SetTrigger("tComplete");
        }
    }

    /// <summary>
    /// Reads must follow the server's write order: colour first, then the count as a byte.
    /// </summary>
    private void ClientSetFoodAdded(HawkNetReader reader, HawkRPCInfo info)
    {
        currentLiquidColor = reader.ReadColor();
        amountFoodAdded = reader.ReadByte();
        // Alpha is forced to 1, so the fade always targets full alpha whatever the prop colour's
        // alpha is.
        currentLiquidColor.a = 1;

        // The bubbling sound starts with the first food only; later food keeps the existing
        // instance.
        if (!string.IsNullOrEmpty(bubblingSound) && !bubblingInstance.isValid())
        {
            bubblingInstance = WobblySoundRoomManager.CreateInstance(soundRoom, bubblingSound);
            bubblingInstance.set3DAttributes(transform.position.To3DAttributes());
            bubblingInstance.start();
        }

        if (mainBubblingParticleInstance)
        {
            mainBubblingParticleInstance.Play();
        }
        if (splashParticlePrefab && splashParticleTransform)
        {
            var ps = UnitySingleton<ParticleManager>.Instance.Pop(splashParticlePrefab);
            if (ps)
            {
                var psArray = ps.GetParticleSystems();
                // The splash starts with the block's current colour, not the new one, because the
                // new fade starts below; UpdateSplashingColour then follows the fade.
                var lerpedValue = liquidPropertyBlock.GetColor(Shader_PropertyID_LiquidColor);
                foreach (var item in psArray)
                {
                    var main = item.main;
                    main.startColor = lerpedValue;
                }
                ps.transform.SetPositionAndRotation(splashParticleTransform.position, splashParticleTransform.rotation);
                ps.Play();
                // StartCoroutine cannot run on an inactive object, so the colour follow-up is
                // skipped then.
                if (gameObject.activeInHierarchy)
                {
                    StartCoroutine(UpdateSplashingColour(ps));
                }
                UnitySingleton<ParticleManager>.Instance.Push(splashParticlePrefab, ps);
            }
        }

        // Only one fade runs at a time; new food stops the old fade and starts another from the
        // current colour.
        if (interpolateLiquidColorCoroutine != null)
        {
            StopCoroutine(interpolateLiquidColorCoroutine);
        }
        interpolateLiquidColorCoroutine = StartCoroutine(InterpolateLiquidColor());
    }
}
