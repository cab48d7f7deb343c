/*
 * Stress-spawns random prefabs onto the ground every frame: one per frame normally, and 500 on the
 * frame G is pressed. Each spawn is dropped onto the Default layer by a downward raycast. Its
 * network behaviours get a fake initialisation, and every particle system in it is set to loop and
 * played. Holding H destroys the oldest spawn each frame, and reaching 1000 spawns destroys them
 * all.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

public class TestParticleInsane : MonoBehaviour {

	[SerializeField]
	private GameObject[] particlesPrefabs;

	[SerializeField]
	private BoxBounds spawnArea;

	private List<GameObject> spawned = new List<GameObject>();

	private void Start() {
	}

	private void Update() {
		int spawnCount = 1;
		if (Input.GetKeyDown(KeyCode.G)) {
			spawnCount = 500;
		}

		if (Input.GetKey(KeyCode.H)) {
			if (spawned.Count > 0) {
				Destroy(spawned[0].gameObject);
				spawned.RemoveAt(0);
			}
		}

		for (int i = 0; i < spawnCount; i++) {
			int randomIndex = UnityEngine.Random.Range(0, particlesPrefabs.Length);

			GameObject gameObject = particlesPrefabs[randomIndex];
			if (gameObject) {

				Vector3 spawnPoint = spawnArea.GetRandomPointInside();
				// The ray starts high above the box so it finds the topmost Default surface;
				// points with nothing below them are skipped.
				spawnPoint.y = 100000f;

				RaycastHit hit;
				if (Physics.Raycast(spawnPoint, Vector3.down, out hit, 100000f, 1 << LayerMask.NameToLayer("Default"), QueryTriggerInteraction.Ignore)) {
					spawnPoint = hit.point;

					GameObject spawnedProp = Instantiate(gameObject, spawnPoint, Quaternion.identity);
					
					var networkBehaviours = spawnedProp.GetComponentsInChildren<HawkNetworkBehaviour>();
					foreach (var networkBehaviour in networkBehaviours) {
						networkBehaviour.FakeInitialize();
					}

					var particles = spawnedProp.GetComponentsInChildren<ParticleSystem>();
					for (int p = 0; p < particles.Length; p++) {
						ParticleSystem.MainModule main = particles[p].main;
						main.loop = true;
						particles[p].Play();
					}

					spawned.Add(spawnedProp);
				}
			}
		}

		if (spawned.Count >= 1000) {
			for (int i = 0; i < spawned.Count; i++) {
				Destroy(spawned[i].gameObject);
			}
			spawned.Clear();
		}
	}
}
