/*
 * Animates an obstacle whose Animator starts enabled only on the server. Enabling cancels pending
 * coroutines, turns on the sound and particle components and starts DelayStartAnimation. After
 * delaySeconds that coroutine plays Idle with bOn set, snaps the interpolations and starts the
 * loop sound, then 0.3 s later turns the interpolations on. Disabling turns those parts off, sets
 * bOn false, plays Stop and reruns DelayStartAnimation for every peer. Animator state callbacks
 * then call ObstacleStartedAnimation and ObstacleStoppedAnimation to toggle child transform
 * syncing and the per-physics-step coroutine.
 */
using FMODUnity;
using FMOD.Studio;
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(Animator))]
public class WobbleRunObstacleAnimation : WobbleRunObstacle
{
    /// <summary>
    /// Shared by every instance, so each delayed start reuses one 0.3 s wait: the pause between
    /// snapping the interpolations and turning them on.
    /// </summary>
    static WaitForSeconds Seconds = new WaitForSeconds(0.3f);
    /// <summary>
    /// Scratch list reused by GetComponentsInChildren to avoid allocating on each call; all
    /// instances share it.
    /// </summary>
    static List<HawkTransformSync> TransformSyncsCache = new List<HawkTransformSync>();

    [SerializeField] private ObstacleAnimationInterpolation[] animationInterpolations;

    [EventRef]
    [SerializeField] private string loopSound;

    /// <summary>
    /// Seconds to wait after enable or disable before the animation restarts; zero or less skips
    /// the wait.
    /// </summary>
    [SerializeField] private float delaySeconds = 0f;

    private Animator animator = null;
    private Coroutine updatePhysicsCoroutine = null;
    private Coroutine delayStartAnimation = null;

    private EventInstance loopInstance;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        if(networkObject.IsServer())
        {
            ObstacleStoppedAnimation();
        }

        animator = GetComponent<Animator>();
        // Only the server's Animator runs at start; keepAnimatorStateOnDisable keeps its current
        // state when it is switched off and on again.
        animator.enabled = networkObject.IsServer();
        animator.keepAnimatorStateOnDisable = true;

        // The base call comes last because it may immediately invoke OnObstacleEnabled or
        // OnObstacleDisabled, which need animator already assigned.
        base.NetworkStart(networkObject);
    }

    /// <summary>
    /// Loops after each physics step until stopped with StopCoroutine: the server calls Apply on
    /// each interpolation entry, other peers call ApplyLocal.
    /// </summary>
    IEnumerator UpdatePhysics()
    {
        var fixedUpdate = new WaitForFixedUpdate();

        if(networkObject.IsServer())
        {
            while(true)
            {
                yield return fixedUpdate;

                for (int i = 0; i < animationInterpolations.Length; i++)
                {
                    animationInterpolations[i].Apply();
                }
            }
        }
        else
        {
            //Remote sync
            while (true)
            {
                yield return fixedUpdate;

                for (int i = 0; i < animationInterpolations.Length; i++)
                {
                    animationInterpolations[i].ApplyLocal();
                }
            }
        }

    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (loopInstance.isValid())
        {
            loopInstance.stop(STOP_MODE.IMMEDIATE);
            loopInstance.release();
        }
    }

    protected override void OnObstacleEnabled()
    {
        base.OnObstacleEnabled();

        if (delayStartAnimation != null)
        { 
            StopCoroutine(delayStartAnimation);
            delayStartAnimation = null;
        }

        if (updatePhysicsCoroutine != null)
        { 
            StopCoroutine(updatePhysicsCoroutine);
        }

        AnimationSound sound = GetComponent<AnimationSound>();
        if (sound)
        {
            sound.enabled = true;
        }

        AnimationParticle particle = GetComponent<AnimationParticle>();
        if (particle)
        { 
            particle.enabled = true;
        }
       
        // True restricts the Animator restart to the server; clients disable their Animator
        // instead.
        delayStartAnimation = StartCoroutine(DelayStartAnimation(true));
    }

    IEnumerator DelayStartAnimation(bool bOnlyServer)
    {
        if (delaySeconds > 0)
        {
            yield return new WaitForSeconds(delaySeconds);
        }

        if(networkObject.IsServer() || !bOnlyServer)
        { 
            if (animator)
            {
                animator.enabled = true;
                animator.Play("Idle");
                animator.SetBool("bOn", true);
                // Update(0) evaluates the Animator without advancing time, so the Idle pose and
                // bOn take effect before the interpolations are snapped below.
                animator.Update(0.0f);
            }

            //Slamm settings so that they are INSTANTLY moved to it's on position
            if (animationInterpolations != null)
            {
                for (int i = 0; i < animationInterpolations.Length; i++)
                {
                    animationInterpolations[i].ApplyHard();
                }
            }
        }
        else if (animator)
        { 
            animator.enabled = false;
        }

        OnAnimationStarted();

        // Created at most once while no valid handle exists, and only if an event path is set.
        if (!loopInstance.isValid() && !string.IsNullOrEmpty(loopSound))
        {
            loopInstance = RuntimeManager.CreateInstance(loopSound);
            RuntimeManager.AttachInstanceToGameObject(loopInstance, transform, GetComponent<Rigidbody>());
            loopInstance.start();
        }

        yield return Seconds;

        if (bOnlyServer && animationInterpolations != null)
        {
            for (int i = 0; i < animationInterpolations.Length; i++)
            {
                animationInterpolations[i].TurnOn();
            }
        }
    }

    protected virtual void OnAnimationStarted() {        }

    protected override void OnObstacleDisabled()
    {
        base.OnObstacleDisabled();

        if(animationInterpolations != null)
        { 
            for (int i = 0; i < animationInterpolations.Length; i++)
            {
                animationInterpolations[i].TurnOff();
            }
        }

        AnimationSound sound = GetComponent<AnimationSound>();
        if (sound)
        {
            sound.enabled = false;
        }

        AnimationParticle particle = GetComponent<AnimationParticle>();
        if (particle)
        {
            particle.enabled = false;
        }

        if (delayStartAnimation != null)
        {
            StopCoroutine(delayStartAnimation);
            delayStartAnimation = null;
        }

        if (updatePhysicsCoroutine != null)
        {
            StopCoroutine(updatePhysicsCoroutine);
        }

        if (loopInstance.isValid())
        {
            loopInstance.stop(STOP_MODE.ALLOWFADEOUT);
            loopInstance.release();
            // clearHandle makes isValid false, so the next start creates a fresh instance.
            loopInstance.clearHandle();
        }

        if (animator)
        {         
            animator.SetBool("bOn", false);
            animator.Play("Stop");

            if (delayStartAnimation != null)
            {
                StopCoroutine(delayStartAnimation);
                delayStartAnimation = null;
            }

            // Unity cannot start a coroutine on an inactive GameObject, so the restart is skipped
            // then.
            if (gameObject.activeInHierarchy)
            {
                delayStartAnimation = StartCoroutine(DelayStartAnimation(false));
            }
        }
    }

    /// <summary>
    /// Called when an Animator state with an Enter hook begins. Child transform syncs are switched
    /// on only while enabled. UpdatePhysics always runs on the server but runs on clients only
    /// while disabled, so an enabled client leaves the transforms to the syncs and a disabled one
    /// applies them locally. The server then snaps the interpolations.
    /// </summary>
    public void ObstacleStartedAnimation()
    {
        if (animator != null && animator.runtimeAnimatorController != null)
        {
            TransformSyncsCache.Clear();
            GetComponentsInChildren(true, TransformSyncsCache);
            foreach (HawkTransformSync transformSync in TransformSyncsCache)
            {
                transformSync.SetSyncEnabled(IsObstacleEnabled());
            }

            if (updatePhysicsCoroutine != null)
            { 
                StopCoroutine(updatePhysicsCoroutine);
            }

            if (networkObject.IsServer() || !IsObstacleEnabled())
            {
                updatePhysicsCoroutine = StartCoroutine(UpdatePhysics());
            }

            if (networkObject.IsServer())
            {
                for (int i = 0; i < animationInterpolations.Length; i++)
                {
                    animationInterpolations[i].ApplyHard();
                }
            }
        }
    }

    /// <summary>
    /// Called when an Animator state with an Exit hook ends. Turns off syncing on all child
    /// transform syncs and stops and clears the physics coroutine. On the server it then applies
    /// the interpolations once.
    /// </summary>
    public void ObstacleStoppedAnimation()
    {
        if (animator != null && animator.runtimeAnimatorController != null)
        {
            GetComponentsInChildren(true, TransformSyncsCache);
            foreach (HawkTransformSync transformSync in TransformSyncsCache)
            {
                transformSync.SetSyncEnabled(false);
            }

            if (updatePhysicsCoroutine != null)
            {
                StopCoroutine(updatePhysicsCoroutine);
                updatePhysicsCoroutine = null;
            }

            if (networkObject.IsServer())
            {
                for (int i = 0; i < animationInterpolations.Length; i++)
                {
                    animationInterpolations[i].Apply();
                }
            }
        }
    }
}
