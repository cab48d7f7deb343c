/*
 * Pools particle instances per prefab and replays particles on timers. Pop hands out a pooled
 * instance for a prefab, or instantiates a new child of the manager when none is pooled. Push
 * returns an instance to that prefab's pool and creates the pool on first use. Pools are held both
 * in a dictionary keyed by the prefab's instance ID, for lookup, and in a list that Update walks
 * one entry per frame to destroy pools that report they should go. Timer entries are checked every
 * frame, and their particle plays again each time its interval elapses.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, true, "", false, true)]
public class ParticleManager : UnitySingleton<ParticleManager>
{
    /// <summary>
    /// Maps a prefab's GetInstanceID to its pool; every pool here is also in particlePooledDatas,
    /// and cleanup removes it from both together.
    /// </summary>
    Dictionary<int,ParticlePooledData> avaliableParticles = new Dictionary<int, ParticlePooledData>();
    /// <summary>
    /// Each entry pairs a particle with its timer settings; AddTimerParticle appends entries, and
    /// RemoveTimerParticle or a destroyed particle drops them.
    /// </summary>
    List<KeyValuePair<BaseParticle, PlayParticleTimerData>> timerParticles = new List<KeyValuePair<BaseParticle, PlayParticleTimerData>>();
    /// <summary>
    /// Same pools as the dictionary, kept in a list so cleanup can visit them by index.
    /// </summary>
    List<ParticlePooledData> particlePooledDatas = new List<ParticlePooledData>();

    /// <summary>
    /// A random entry delays its first play: with minSeconds 2, seconds 5 and a roll of 3,
    /// playedTime is now plus 3, so UpdateTimerParticles first plays it after 3 + 5 = 8 seconds; a
    /// non-random entry first plays after seconds.
    /// </summary>
    public void AddTimerParticle(BaseParticle baseParticle, PlayParticleTimerData timerData)
    {
        if (timerData.bRandom)
            timerData.playedTime = Time.time + UnityEngine.Random.Range(timerData.minSeconds, timerData.seconds);
        else
            timerData.playedTime = Time.time;
        timerParticles.Add(new KeyValuePair<BaseParticle, PlayParticleTimerData>(baseParticle, timerData));
    }


    /// <summary>
    /// Removes only the first matching entry and returns true without stopping the particle; the
    /// particle is stopped, and false returned, only when no entry matches.
    /// </summary>
    public bool RemoveTimerParticle(BaseParticle baseParticle)
    {
        for (int x = 0; x < timerParticles.Count; x++)
        {
            if (timerParticles[x].Key == baseParticle)
            {
                timerParticles.RemoveSwapBack(x);
                return true;
            }
        }
        if (baseParticle)
            baseParticle.Stop();
        return false;
    }

    /// <summary>
    /// Uniform scale form; scale 2 becomes (2, 2, 2).
    /// </summary>
    public void PopPlayPush(BaseParticle prefab, Vector3 position, Quaternion rotation , float scale = 1, SoundRoom soundRoom = SoundRoom.None)
    {
        PopPlayPush(prefab,position,rotation, Vector3.one*scale, soundRoom);
    }
    /// <summary>
    /// The instance is placed, played and pushed back into the prefab's pool in one call, so the
    /// caller keeps no reference to it.
    /// </summary>
    public void PopPlayPush(BaseParticle prefab, Vector3 position, Quaternion rotation , Vector3 scale, SoundRoom soundRoom = SoundRoom.None)
    {
        BaseParticle particle = Pop(prefab, soundRoom);

        particle.transform.SetPositionAndRotation(position, rotation);
        particle.transform.localScale = scale;
        particle.Play();
        Push(prefab, particle);
    }

    /// <summary>
    /// Returns null for a null prefab. Pools are keyed by the prefab's instance ID, so two
    /// different prefab assets never share instances.
    /// </summary>
    public BaseParticle Pop(BaseParticle prefab, SoundRoom soundRoom = SoundRoom.None)
    {
        BaseParticle particle = null;
        if (prefab)
        {
            int id = prefab.GetInstanceID();

            if(avaliableParticles.TryGetValue(id, out ParticlePooledData particleManagerParticleData))
            {
                particle = particleManagerParticleData.Pop();
            }
            // Covers both a missing pool and a pool with nothing to hand out.
            if (!particle)
                particle = Instantiate<BaseParticle>(prefab, transform);
        }
        if (particle)
        {
            particle.SetSoundRoom(soundRoom);
        }

        return particle;
    }

    /// <summary>
    /// A null prefab leaves the instance untouched. Reparenting puts returned instances under the
    /// manager, where Pop also creates new ones.
    /// </summary>
    public void Push(BaseParticle prefab, BaseParticle instance)
    {
        if (prefab)
        {
            int prefabID = prefab.GetInstanceID();

            instance.transform.parent = transform;

            if (avaliableParticles.TryGetValue(prefabID, out ParticlePooledData particleManagerParticleData))
            {
                particleManagerParticleData.Push(instance);
            }
            else
            {
                // The first push for this prefab creates its pool and adds it to both collections,
                // so lookup and cleanup both see it.
                particleManagerParticleData = new ParticlePooledData(prefab);
                particleManagerParticleData.Push(instance);
                particlePooledDatas.Add(particleManagerParticleData);
                avaliableParticles.Add(prefabID, particleManagerParticleData);
            }
        }

    }

    void Update()
    {
        // Timers run before pool cleanup within the same frame.
        UpdateTimerParticles();
        ClearOutOldParticles();
    }
    /// <summary>
    /// Round-robin cursor into particlePooledDatas.
    /// </summary>
    int clearOutOldParticlesIndex;
    /// <summary>
    /// Checks a single pool per frame rather than all of them.
    /// </summary>
    void ClearOutOldParticles()
    {
        if(particlePooledDatas.Count == 0)
            return;

        // Wraps the cursor when the list has shrunk or the cursor has passed the end: with 3 pools
        // and a cursor of 5, pool 2 is checked.
        clearOutOldParticlesIndex %= particlePooledDatas.Count;
        ParticlePooledData particlePooledData = particlePooledDatas[clearOutOldParticlesIndex];
        if(particlePooledData.ShouldDestroy())
        {
            particlePooledData.Destroy();
            avaliableParticles.Remove(particlePooledData.GetID());
            particlePooledDatas.RemoveAt(clearOutOldParticlesIndex);
        }
        clearOutOldParticlesIndex++;
    }

    void UpdateTimerParticles()
    {
        int particlesCount = timerParticles.Count;
        if (particlesCount > 0)
        {
            float time = Time.time;
            // Walks backwards so RemoveAt(i) does not shift entries that have not been visited
            // yet.
            for (int i = particlesCount - 1; i >= 0; i--)
            {
                KeyValuePair<BaseParticle, PlayParticleTimerData> keyValuePair = timerParticles[i];
                PlayParticleTimerData playParticleTimerData = keyValuePair.Value;
                if (time - playParticleTimerData.playedTime >= playParticleTimerData.seconds)
                {
                    playParticleTimerData.playedTime = time;
                    // Unity's bool test is false for a destroyed particle; such an entry is
                    // removed the next time its interval elapses.
                    if (keyValuePair.Key)
                    {
                        // A probability of 1 or more always plays. Otherwise the play happens when
                        // the roll is below the value. Example: 0.3 plays roughly 30% of the time
                        // and 0 never plays.
                        if(playParticleTimerData.probability >= 1 || UnityEngine.Random.value < playParticleTimerData.probability)
                        {
                            if(keyValuePair.Value.bIsPlaying)
                                keyValuePair.Key.Play();
                        }
                    }
                    else
                    {
                        timerParticles.RemoveAt(i);
                    }
                }
            }
        }
    }


}
