using System;
using ModWobblyLife.Network;
using UnityEngine;

namespace ModWobblyLife
{
    /// <summary>
    /// A mod's side of one player character. It is its own network object, spawned at the origin
    /// before the game's character, which hands itself over with AssignPlayerCharacter and is then
    /// held under this object, so anything of the character finds this above it.
    /// </summary>
    public class ModPlayerCharacter : ModNetworkBehaviour
    {
        [NonSerialized]
        private PlayerCharacter playerCharacter;

        [NonSerialized]
        private bool bNetworkReady;

        [NonSerialized]
        private bool bModReady;

        protected virtual void ModReady()
        {
        }

        public void AssignPlayerCharacter(PlayerCharacter playerCharacter)
        {
            this.playerCharacter = playerCharacter;

            // This object sits at the origin unrotated, so the character keeps its placement.
            playerCharacter.transform.SetParent(transform, true);

            TryModReady();
        }

        internal override void OnModNetworkReady_Internal()
        {
            bNetworkReady = true;
            TryModReady();
        }

        private void TryModReady()
        {
            if (bModReady || !bNetworkReady || !playerCharacter)
            {
                return;
            }

            bModReady = true;
            ModReady();
        }

        public ModPlayerController GetPlayerController()
        {
            PlayerController playerController = playerCharacter ? playerCharacter.GetPlayerController() : null;
            return playerController ? playerController.GetModPlayerController() : null;
        }

        public void Kill(float timeInSeconds = 0f)
        {
            if (playerCharacter)
            {
                playerCharacter.Kill(timeInSeconds);
            }
        }

        public ModPlayerBody GetPlayerBody()
        {
            return ModComponentLink.Get<ModPlayerBody, PlayerBody>(playerCharacter ? playerCharacter.GetPlayerBody() : null);
        }

        public ModRagdollController GetRagdollController()
        {
            return ModComponentLink.Get<ModRagdollController, RagdollController>(playerCharacter ? playerCharacter.GetRagdollController() : null);
        }

        public ModPlayerCharacterMovement GetCharacterMovement()
        {
            return ModComponentLink.Get<ModPlayerCharacterMovement, PlayerCharacterMovement>(playerCharacter ? playerCharacter.GetPlayerCharacterMovement() : null);
        }

        public ModPlayerRenderTextureCamera GetPlayerRenderTextureCamera()
        {
            return ModComponentLink.Get<ModPlayerRenderTextureCamera, PlayerRenderTextureCamera>(playerCharacter ? playerCharacter.GetPlayerRenderTextureCamera() : null);
        }
    }
}
