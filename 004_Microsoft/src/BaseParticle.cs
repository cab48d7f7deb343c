using System;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

/// <summary>
/// Root of a pooled effect: plays and stops every particle system under it together with its
/// optional sound, and reports whether any of them is still playing.
/// </summary>
public class BaseParticle : MonoBehaviour
{
    [SerializeField]
    private EventReference soundEvent;

    [SerializeField]
    private bool bOcclusion;

    private ParticleSystem[] particleSystems;
    private SoundRoom soundRoom = SoundRoom.None;
    private EventInstance soundInstance;
    private bool bPlaying;

    public event Action<BaseParticle> onPlay;
    public event Action<BaseParticle> onStop;

    protected virtual void Awake()
    {
        GetParticleSystems();
    }

    public ParticleSystem[] GetParticleSystems()
    {
        if (particleSystems == null)
        {
            particleSystems = GetComponentsInChildren<ParticleSystem>(true);
        }
        return particleSystems;
    }

    public void SetSoundRoom(SoundRoom soundRoom)
    {
        this.soundRoom = soundRoom;
    }

    /// <summary>
    /// Restarts every particle system and the sound; onPrePlaySound sees the sound instance before
    /// it starts (to set its parameters).
    /// </summary>
    public virtual void Play(Action<EventInstance> onPrePlaySound = null)
    {
        ParticleSystem[] systems = GetParticleSystems();
        for (int i = 0; i < systems.Length; i++)
        {
            if (systems[i])
            {
                systems[i].Play();
            }
        }

        PlaySound(onPrePlaySound);

        bPlaying = true;
        OnPlay();
        onPlay?.Invoke(this);
    }

    public virtual void Stop()
    {
        ParticleSystem[] systems = GetParticleSystems();
        for (int i = 0; i < systems.Length; i++)
        {
            if (systems[i])
            {
                systems[i].Stop();
            }
        }

        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            soundInstance.clearHandle();
        }

        bPlaying = false;
        OnStop();
        onStop?.Invoke(this);
    }

    public void SetPlaying(bool bPlaying)
    {
        if (bPlaying)
        {
            if (!IsPlaying())
            {
                Play();
            }
        }
        else if (this.bPlaying || IsPlaying())
        {
            Stop();
        }
    }

    /// <summary>
    /// Plays once and destroys this object when the longest particle system has finished.
    /// </summary>
    public void PlayAndDestroy()
    {
        Play();
        Destroy(gameObject, GetLongestDuration());
    }

    protected virtual void OnPlay()
    {
    }

    protected virtual void OnStop()
    {
    }

    public bool IsPlaying()
    {
        ParticleSystem[] systems = GetParticleSystems();
        for (int i = 0; i < systems.Length; i++)
        {
            if (systems[i] && systems[i].isPlaying)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True while any particle system still has live particles or is emitting.
    /// </summary>
    public bool IsAlive()
    {
        ParticleSystem[] systems = GetParticleSystems();
        for (int i = 0; i < systems.Length; i++)
        {
            if (systems[i] && systems[i].IsAlive())
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Seconds until the longest particle system has emitted and its last particle has died.
    /// </summary>
    public float GetLongestDuration()
    {
        float longest = 0.0f;
        ParticleSystem[] systems = GetParticleSystems();
        for (int i = 0; i < systems.Length; i++)
        {
            if (systems[i])
            {
                ParticleSystem.MainModule main = systems[i].main;
                float duration = main.duration + main.startLifetime.constantMax;
                if (duration > longest)
                {
                    longest = duration;
                }
            }
        }
        return longest;
    }

    private void PlaySound(Action<EventInstance> onPrePlaySound)
    {
        if (soundEvent.IsNull)
        {
            return;
        }

        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        }

        soundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, bOcclusion, soundEvent);
        if (soundInstance.isValid())
        {
            soundInstance.set3DAttributes(transform.To3DAttributes());
        }
        onPrePlaySound?.Invoke(soundInstance);
        if (soundInstance.isValid())
        {
            // Released at once: FMOD frees the instance when it ends; the handle still stops it.
            soundInstance.start();
            soundInstance.release();
        }
    }
}
