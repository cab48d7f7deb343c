using UnityEngine;

namespace ModWobblyLife
{
    public class ModPlayerCharacterSpawnPoint : MonoBehaviour
    {
        [SerializeField]
        private Transform spawnTransform;

        [SerializeField]
        private bool bRagdoll;

        /// <summary>
        /// Where the character appears: the set transform, else this one.
        /// </summary>
        public Transform GetSpawnTransform()
        {
            return spawnTransform ? spawnTransform : transform;
        }

        public bool IsRagdoll()
        {
            return bRagdoll;
        }
    }
}
