/*
 * Fades a cloud out while any player stands in its trigger and back in once all have left, driving
 * an _Alpha shader value on each listed renderer and an FMOD density sound in step. The trigger's
 * first-enter and last-exit events each stop the running fade and any playing sound, then start
 * the opposite fade, so only one fade runs at a time and visibility resumes from wherever the last
 * fade stopped. Each fade creates a fresh sound instance, feeds the current visibility into its
 * "Amount" parameter every frame, and stops it when the fade completes. When a hide fade reaches
 * zero on the server, the whole object is vanished and destroyed.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class DreamBellowCloud : HawkNetworkSubBehaviour
{
    [SerializeField] private WobblyPlayerCharacterTrigger characterTrigger;
    [SerializeField] private float hideSpeed = 1.0f;
    [SerializeField] private float showSpeed = 0.6f;
    /// <summary>
    /// Every renderer gets the same alpha; ApplyProperty iterates this array directly, so it must
    /// not be null.
    /// </summary>
    [SerializeField] private new Renderer[] renderers;
    [SerializeField, EventRef] private string densitySound = "event:/Objects/DreamMission/Objects_DreamMission_Cloud_Density";

    /// <summary>
    /// Created lazily by ApplyProperty and reused for every renderer; each renderer's own block is
    /// read into it first, so its other overrides survive.
    /// </summary>
    private MaterialPropertyBlock propertyBlock;
    private static readonly int Shader_Alpha_ID = Shader.PropertyToID("_Alpha");
    /// <summary>
    /// Ranges from 0 (hidden) to 1 (shown), starts fully shown, and only the two fade coroutines
    /// change it.
    /// </summary>
    private float visibility = 1.0f;

    private Coroutine visibilityCoroutine;
    private EventInstance densitySoundInstance;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        characterTrigger.onFirstPlayerEnter += OnFirstPlayerEnter;
        characterTrigger.onLastPlayerExit += OnLastPlayerExit;
    }

    /// <summary>
    /// Stops immediately rather than fading out, because the object carrying the sound is going
    /// away.
    /// </summary>
    private void OnDestroy()
    {
        if(densitySoundInstance.isValid())
        {
            densitySoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            densitySoundInstance.release();
        }
    }

    private void OnFirstPlayerEnter(PlayerCharacter playerCharacter)
    {
        if(visibilityCoroutine != null)
            StopCoroutine(visibilityCoroutine);

        // Releasing and clearing the handle makes isValid false, so the hide coroutine creates a
        // new instance instead of reusing the one stopped here.
        if(densitySoundInstance.isValid())
        {
            densitySoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            densitySoundInstance.release();
            densitySoundInstance.clearHandle();
        }

        visibilityCoroutine = StartCoroutine(VisiblityState_Hide());
    }

    private void OnLastPlayerExit(PlayerCharacter playerCharacter)
    {
        if(visibilityCoroutine != null)
            StopCoroutine(visibilityCoroutine);

        if(densitySoundInstance.isValid())
        {
            densitySoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            densitySoundInstance.release();
            densitySoundInstance.clearHandle();
        }

        // Unity will not start a coroutine on an inactive object, so in that case the show fade is
        // skipped and visibility stays where the hide left it.
        if(gameObject.activeInHierarchy)
            visibilityCoroutine = StartCoroutine(VisiblityState_Show());
    }

    private System.Collections.IEnumerator VisiblityState_Hide()
    {
        if(densitySoundInstance.isValid() == false && !string.IsNullOrEmpty(densitySound))
        {
            densitySoundInstance = RuntimeManager.CreateInstance(densitySound);
            RuntimeManager.AttachInstanceToGameObject(densitySoundInstance, transform, null);
            densitySoundInstance.start();
        }

        // MoveTowards lowers visibility by hideSpeed per second. With hideSpeed 1 at 60 frames per
        // second, each frame takes off about 0.0167, and the fade from 1 to 0 lasts about one
        // second.
        while (visibility > 0.0f)
        {
            yield return null;
            visibility = Mathf.MoveTowards(visibility, 0.0f, hideSpeed * Time.deltaTime);

            if(densitySoundInstance.isValid())
                densitySoundInstance.setParameterByName("Amount", visibility);

            ApplyProperty();
        }

        if (densitySoundInstance.isValid())
        {
            densitySoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            densitySoundInstance.release();
            densitySoundInstance.clearHandle();
        }

        // Only the server calls VanishAndDestroy; on clients the coroutine simply ends after the
        // fade.
        if (networkObject.IsServer())
        {
            VanishComponent.VanishAndDestroy(gameObject);
        }
    }

    private System.Collections.IEnumerator VisiblityState_Show()
    {
        if(densitySoundInstance.isValid() == false && !string.IsNullOrEmpty(densitySound))
        {
            densitySoundInstance = RuntimeManager.CreateInstance(densitySound);
            RuntimeManager.AttachInstanceToGameObject(densitySoundInstance, transform, null);
            densitySoundInstance.start();
        }

        // With showSpeed 0.6, returning from 0 to 1 takes about 1.67 seconds, slower than the
        // default one-second hide.
        while (visibility < 1.0f)
        {
            yield return null;
            visibility = Mathf.MoveTowards(visibility, 1.0f, showSpeed * Time.deltaTime);

            if(densitySoundInstance.isValid())
                densitySoundInstance.setParameterByName("Amount", visibility);

            ApplyProperty();
        }

        if (densitySoundInstance.isValid())
        {
            densitySoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            densitySoundInstance.release();
            densitySoundInstance.clearHandle();
        }
    }

    private void ApplyProperty()
    {
        if (propertyBlock == null)
            propertyBlock = new MaterialPropertyBlock();

        foreach (var renderer in renderers)
        {
            renderer.GetPropertyBlock(propertyBlock);

            propertyBlock.SetFloat(Shader_Alpha_ID, visibility);

            renderer.SetPropertyBlock(propertyBlock);
        }
    }
}
