/*
 * Leaves footprint particles under the character's feet for a limited time. SetEmitter stores the
 * settings, restarts the timer and spawns a particle system from the settings' prefab. While
 * enabled, it listens to PlayerCharacterSound. Each left or right step sound casts a short ray
 * down from that foot and emits one print aligned to the floor, with an optional sound at the same
 * point. The first sound event after the configured duration stops the emitter and removes this
 * component. The handler reads emitterSettings on every event.
 */
using FMODUnity;
using UnityEngine;

public class PlayerCharacterFootPrintEmitter : MonoBehaviour
{
    private ParticleSystem psEmitter;
    private FootPrintEmitterSettings emitterSettings;
    private float timeSinceStarted;
    private RagdollFoot leftFoot;
    private RagdollFoot rightFoot;
    private int floorMask;

    public void SetEmitter(FootPrintEmitterSettings emitterSettings)
    {
        // Calling SetEmitter again restarts the duration and replaces the emitter.
        timeSinceStarted = 0f;
        this.emitterSettings = emitterSettings;
        CreateEmitter();
    }

    private void CreateEmitter()
    {
        // The previous instance is stopped; its Destroy stop action removes it once its particles
        // are gone.
        if (psEmitter)
        {
            psEmitter.Stop();
        }

        if (emitterSettings.prefab)
        {
            psEmitter = GameObject.Instantiate(emitterSettings.prefab);
            ParticleSystem.MainModule mainModule = psEmitter.main;
            // A stopped emitter destroys its own object, so none is left behind after Stop.
            mainModule.stopAction = ParticleSystemStopAction.Destroy;
            psEmitter.Play();
        }
    }

    private void OnEnable()
    {
        // Floor layers are looked up once per enable.
        floorMask = LayerMask.GetMask("World", "WorldLarge", "Building", "Default", "Terrain");

        PlayerBody playerBody = GetComponentInChildren<PlayerBody>();
        leftFoot = playerBody.GetLeftFoot();
        rightFoot = playerBody.GetRightFoot();

        GetComponent<PlayerCharacterSound>().onPlayOneShot += OnPlayOneShot;
    }

    private void OnDisable()
    {
        GetComponent<PlayerCharacterSound>().onPlayOneShot -= OnPlayOneShot;

        if (psEmitter)
        {
            psEmitter.Stop();
        }
    }

    private void Update()
    {
        // Counts time since the last SetEmitter.
        timeSinceStarted += Time.deltaTime;
    }

    private void OnPlayOneShot(PlayerCharacterSound.PlayerSoundEvent playerSoundEvent)
    {
        Transform foot = null;

        switch (playerSoundEvent)
        {
            case PlayerCharacterSound.PlayerSoundEvent.LStep:
                {
                    foot = leftFoot.transform;
                    break;
                }
            case PlayerCharacterSound.PlayerSoundEvent.RStep:
                {
                    foot = rightFoot.transform;
                    break;
                }
        }

        if (foot)
        {
            if (psEmitter)
            {
                RaycastHit hitInfo;

                // The ray starts 0.05 above the foot and is 0.1 long, so for a foot at y=1.00 it
                // checks from 1.05 down to 0.95; trigger colliders are ignored.
                if (Physics.Raycast(foot.position + Vector3.up * 0.05f, Vector3.down, out hitInfo, 0.1f, floorMask, QueryTriggerInteraction.Ignore))
                {
                    var emitParams = new ParticleSystem.EmitParams();
                    // Lifts the print between 0.001 and 0.006 above the hit point, so overlapping
                    // prints sit at different heights.
                    emitParams.position = hitInfo.point + Vector3.up * Random.Range(0.001f, 0.006f);

                    Vector3 euler = Quaternion.FromToRotation(Vector3.up, hitInfo.normal).eulerAngles;
                    // The x angle is fixed at -90 whatever the slope gives, and y may then be
                    // randomised.
                    euler.x = -90f;

                    if (emitterSettings.bRandomYRotation)
                    {
                        euler.y = Random.Range(0f, 360f);
                    }
                    emitParams.rotation3D = euler;
                    emitParams.startColor = emitterSettings.color;

                    psEmitter.Emit(emitParams, 1);

                    if (!string.IsNullOrEmpty(emitterSettings.oneShotSound))
                    {
                        RuntimeManager.PlayOneShot(emitterSettings.oneShotSound, emitParams.position);
                    }
                }
            }
            else
            {
                // With no live emitter, for example after it stopped, a step creates a new one and
                // emits nothing this time.
                CreateEmitter();
            }
        }

        // Expiry is checked only when a sound event arrives, not in Update.
        if (timeSinceStarted >= emitterSettings.duration)
        {
            if (psEmitter)
            {
                psEmitter.Stop();
            }

            // Destroying the component triggers OnDisable, which unsubscribes from the sound
            // event.
            Destroy(this);
        }
    }
}
