/*
 * Scene component whose track PlayDefault plays outside the handle queue.
 */
using UnityEngine;

public class MusicOverride : MonoBehaviour
{
    [SerializeField]
    private MusicController music;

    public void Play(MusicManager musicManager, bool bForce)
    {
        musicManager.PlayMusic(null, music, bForce);
    }
}
