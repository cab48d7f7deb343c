/*
 * Raises an anchored object into place once a networked button system completes, then celebrates.
 * Only the server listens for the button system, and it broadcasts a raise RPC to every peer. Each
 * peer then runs the Raise coroutine once, guarded by bRaised. Raise resets the weather on the
 * server, reveals hidden renderers and slides the anchor to world height zero over five seconds.
 * It then starts the dance animation, a positional sound and staggered fireworks, rewards clothes
 * on the server, and keeps the fireworks going for about 33 seconds. OnDestroy stops the sound
 * instance that Raise created.
 */
using System.Collections;
using FMODUnity;
using HawkNetworking;
using UMod;
using UnityEngine;

public class CrabIslandCrab : HawkNetworkBehaviour
{
    [SerializeField] private Transform anchorTransform;
    [SerializeField] private BundleButtonSystem buttonSystem;
    [SerializeField] private Renderer[] showRenderersOnUnlock;
    [SerializeField, EventRef] private string risingSoundOneShot;
    [SerializeField, EventRef] private string sound;
    [SerializeField] private BaseParticle[] fireworksParticles;
    [SerializeField] private Animator animator;
    [SerializeField] private RewardClothesData rewardClothes;
    [SerializeField] private BaseParticle risingParticle;

    private byte RPC_CLIENT_RAISE;
    private bool bRaised;
    private FMOD.Studio.EventInstance soundInstance;

    protected override void Awake()
    {
        base.Awake();

        // Kept off until the raise finishes, so the dance only starts after the slide.
        if (animator)
            animator.enabled = false;
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_RAISE = networkObject.RegisterRPC(ClientRaise);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Renderers start hidden on every peer; Raise turns them back on.
        for (int i = 0; i < showRenderersOnUnlock.Length; i++)
        {
            if (showRenderersOnUnlock[i])
                showRenderersOnUnlock[i].enabled = false;
        }

        // Only the server subscribes, so the raise RPC is sent from one place.
        if (networkObject.IsServer() && buttonSystem)
            buttonSystem.onSystemComplete += OnSystemComplete;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // The sound instance only exists once Raise has reached its sound step, so it is checked
        // before being stopped and released.
        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            soundInstance.release();
        }
    }

    private void OnSystemComplete(BundleButtonSystem buttonSystem)
    {
        networkObject.SendRPC(RPC_CLIENT_RAISE, true, RPCRecievers.All);
    }

    private void ClientRaise(HawkNetReader reader, HawkRPCInfo info)
    {
        // Repeated raise RPCs are ignored, so the coroutine cannot run twice on one peer.
        if (bRaised)
            return;
        bRaised = true;
        StartCoroutine(Raise());
    }

    private IEnumerator Raise()
    {
        if (!anchorTransform) yield break;

        if (networkObject != null && networkObject.IsServer())
        {
            WeatherSystem weatherSystem = UnitySingleton<WeatherSystem>.Instance;
            if (weatherSystem)
                weatherSystem.ResetWeather(true);
        }

        if (risingParticle)
            risingParticle.Play();

        if (!string.IsNullOrEmpty(risingSoundOneShot))
            RuntimeManager.PlayOneShot(risingSoundOneShot, transform.position);

        for (int i = 0; i < showRenderersOnUnlock.Length; i++)
        {
            if (showRenderersOnUnlock[i])
                showRenderersOnUnlock[i].enabled = true;
        }

        Vector3 startPosition = anchorTransform.position;
        Vector3 endPosition = startPosition;
        // Only the height changes: the anchor moves vertically to world y 0 and keeps its x and z.
        endPosition.y = 0;

        float time = Time.time;
        float pct = 0.0f;

        while (pct <= 1.0f)
        {
            yield return null;
            // pct is elapsed seconds divided by five, so 2.5 s in gives 0.5 and the anchor is
            // halfway. The last pass can push pct above 1, which Vector3.Lerp clamps, so the
            // anchor ends exactly at endPosition.
            pct = (Time.time - time) / 5.0f;

            anchorTransform.position = Vector3.Lerp(startPosition, endPosition, pct);
        }

        if (animator)
        {
            animator.enabled = true;
            animator.SetBool("bDance", true);
        }

        if (!string.IsNullOrEmpty(sound))
        {
            soundInstance = RuntimeManager.CreateInstance(sound);
            soundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
            soundInstance.start();
        }

        if (fireworksParticles != null)
        {
            for (int i = 0; i < fireworksParticles.Length; i++)
            {
                fireworksParticles[i].Play();
                yield return new WaitForSeconds(0.5f);
            }
        }

        yield return new WaitForSeconds(1.0f);
        if (networkObject.IsServer() && rewardClothes != null)
        {
            var playerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
            rewardClothes.Reward(playerControllers);
        }

        float fireworkTime = Time.time;
        float fireworkMaxTime = 33.0f;
        // The time limit is only checked between full passes, and each pass waits 0.5 s per
        // firework, so the loop can run past 33 s by up to one pass.
        while (Time.time - fireworkTime <= fireworkMaxTime)
        {
            yield return null;
            if (fireworksParticles != null)
            {
                for (int i = 0; i < fireworksParticles.Length; i++)
                {
                    if (!fireworksParticles[i].IsPlaying())
                        fireworksParticles[i].Play();
                    yield return new WaitForSeconds(0.5f);
                }
            }
        }
    }
}
