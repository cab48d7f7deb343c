/*
 * Plays a fart particle and sound from the hip bone at random intervals until the component is
 * destroyed after effectLastForSeconds. The wait between farts comes from Unity's Random. The
 * prefab and the pitch come from a generator seeded with the network ID when there is one. The
 * pitch ceiling and the audible distances follow the hip bone's world scale.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using FMOD.Studio;

[DisallowMultipleComponent]
public class WizardEffectCharacterFart : MonoBehaviour
{
	private const float NormalWobblyScale = 1.732051f
		, LargeWobblyScale = 17.32051f
		, FartPitchMin = 0.25f
		, FartPitchMax = 1.5f;

	public float effectLastForSeconds = 10f;
	public BaseParticle[] fartFXPrefabs;
	[EventRef]
	public string fartSoundOneshot;
	public float fartWaitMinSeconds;
	public float fartWaitMaxSeconds;

	private float fartWaitTime;
	private float fartTime;
	private Transform hipBone;
	private System.Random random;

	private void Start()
	{
		fartTime = Time.time;
		fartWaitTime = Random.Range(fartWaitMinSeconds, fartWaitMaxSeconds);

		CharacterCustomize characterCustomize = GetComponent<CharacterCustomize>();
		if (characterCustomize)
		{
			hipBone = characterCustomize.GetBone("Hip");
		}

		HawkNetworkBehaviour networkBehaviour = GetComponentInParent<HawkNetworkBehaviour>();
		if (networkBehaviour && networkBehaviour.networkObject != null)
		{
			// The same network ID gives the same seed, so every instance built for that object
			// draws the same sequence of prefabs and pitches.
			random = new System.Random((int) networkBehaviour.networkObject.GetNetworkID());
		} else
		{
			random = new System.Random();
		}

		Destroy(this, effectLastForSeconds);
	}

	private void Update()
	{
		if (Time.time - fartTime >= fartWaitTime)
		{
			fartTime = Time.time;
			fartWaitTime = Random.Range(fartWaitMinSeconds, fartWaitMaxSeconds);
			
			if (!string.IsNullOrEmpty(fartSoundOneshot) && hipBone)
			{
				if (fartFXPrefabs.Length > 0)
				{
					int randomNumber = random.Next(0, fartFXPrefabs.Length);
					// This point is 0.6 units behind the hip in the bone's local space.
					// TransformVector applies the bone's rotation and scale to it.
					Vector3 pos = -(Vector3.forward * .6f);
					pos = hipBone.transform.position + hipBone.TransformVector(pos);
					if (fartFXPrefabs[randomNumber])
					{
						UnitySingleton<ParticleManager>.Instance.PopPlayPush(fartFXPrefabs[randomNumber], pos, Random.rotation, hipBone.lossyScale.y, SoundRoom.None);
					}
				}
				
				EventInstance soundInstance = RuntimeManager.CreateInstance(fartSoundOneshot);
				if (soundInstance.isValid())
				{
					float scale = hipBone.lossyScale.magnitude;
					float normalScale = scale / NormalWobblyScale;
					float largeScale = scale / LargeWobblyScale;
					// Mathf.Lerp clamps, so the ceiling falls from 1.5 to 0.25 as the scale rises
					// to LargeWobblyScale, then stays at 0.25. At a scale equal to
					// NormalWobblyScale, largeScale is 0.1, pitchMax is 1.375, and the pitch is
					// uniform in [0.25, 1.375).
					float pitchMax = Mathf.Lerp(FartPitchMax, FartPitchMin, largeScale);
					float pitch = (float) random.NextDouble() * (pitchMax - FartPitchMin) + FartPitchMin;
					
					RuntimeManager.AttachInstanceToGameObject(soundInstance, hipBone);
					soundInstance.setPitch(pitch);

					EventDescription eventDescription = RuntimeManager.GetEventDescription(fartSoundOneshot);
					eventDescription.getMinMaxDistance(out float minDist, out float maxDist);
					// normalScale is 1 at NormalWobblyScale, which keeps the event's own
					// distances. A bone ten times larger is heard ten times further away.
					soundInstance.setProperty(EVENT_PROPERTY.MINIMUM_DISTANCE, minDist * normalScale);
					soundInstance.setProperty(EVENT_PROPERTY.MAXIMUM_DISTANCE, maxDist * normalScale);

					soundInstance.start();
					// Releasing after start lets FMOD free the instance once it finishes playing.
					soundInstance.release();
				}
			}
		}
	}
}
