using UnityEngine;

/// <summary>
/// Replays a particle on the interval of its timer data through the particle manager while this
/// component is enabled.
/// </summary>
public class BaseParticlePlayTimer : MonoBehaviour
{
    [SerializeField]
    private BaseParticle particle;

    [SerializeField]
    private PlayParticleTimerData timerData = new PlayParticleTimerData();

    private void OnEnable()
    {
        if (!particle)
        {
            particle = GetComponent<BaseParticle>();
        }
        if (particle)
        {
            UnitySingleton<ParticleManager>.Instance.AddTimerParticle(particle, timerData);
        }
    }

    private void OnDisable()
    {
        if (particle && UnitySingleton<ParticleManager>.InstanceExists)
        {
            UnitySingleton<ParticleManager>.GetRawInstance().RemoveTimerParticle(particle);
        }
    }

    /// <summary>
    /// Pauses or resumes the timed replays; a paused timer keeps counting but does not play.
    /// </summary>
    public void SetIsPlaying(bool bPlaying)
    {
        timerData.bIsPlaying = bPlaying;
        if (!bPlaying && particle)
        {
            particle.Stop();
        }
    }
}
