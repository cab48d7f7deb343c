using UnityEngine;

namespace ModWobblyLife.Audio
{
    /// <summary>
    /// A sound bank shipped with a mod, held as the bank file's bytes.
    /// </summary>
    public class ModAudioBank : MonoBehaviour
    {
        [SerializeField]
        private TextAsset bank;

        public TextAsset GetBank()
        {
            return bank;
        }
    }
}
