/*
 * Shows a score on the desk's text and plays a point sound at the desk; a score of zero or below
 * shows a dash and plays no sound.
 */
using FMODUnity;
using TMPro;
using UnityEngine;


public class QuizMasterDesk : MonoBehaviour
{
    [SerializeField]
    private SoundRoom soundRoom = SoundRoom.TV_Studio;
    [SerializeField, EventRef]
    private string scoreChangeSound = "event:/Objects/Quiz/Objects_Quiz_AddPoint";

    [SerializeField]
    private TextMeshPro scoreText;

    public void SetScore(int score)
    {
        SetScore_Internal(score);
    }

    private void SetScore_Internal(int score)
    {
        if (scoreText)
        {
            // The sound plays on every positive call, even when the score has not changed.
            if (score > 0)
            {
                scoreText.text = score.ToString();
                WobblySoundRoomManager.PlayOneShot(soundRoom, scoreChangeSound, transform.position);
            }
            else
            {
                scoreText.text = "-";
            }
        }
    }
}
