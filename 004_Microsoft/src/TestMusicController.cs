/*
 * Only exposes a MusicController and an array of them to the inspector.
 */
using UnityEngine;

public class TestMusicController : MonoBehaviour {

	[SerializeField]
	private MusicController musicController;

	[SerializeField]
	private MusicController[] musicControllers;
}
