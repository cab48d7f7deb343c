/*
 * A mod gamemode exposes its player-event virtuals through a callbacks object and forwards spawn
 * and despawn requests to the game. Awake builds a ModBaseGamemodeCallbacks wired to the protected
 * virtuals and raises the static onPrepare with itself and those callbacks; a subscriber that
 * invokes a callback runs the mod's override. AssignGamemode must be called before any Spawn,
 * Respawn or Destroy method, since each forwards straight to the stored gamemode. ModGamemode
 * shows the usual use: it spawns a character whenever a controller spawns.
 */
using System;
using ModWobblyLife.Network;
using UnityEngine;

namespace ModWobblyLife
{
    /// <summary>
    /// The game's gamemode reports player events through these; a mod gamemode routes them to its
    /// virtuals.
    /// </summary>
    public class ModBaseGamemodeCallbacks
    {
        /// <summary>
        /// Awake fills each field with the matching protected virtual of the gamemode being woken.
        /// </summary>
        public Action<ModPlayerController, ModPlayerCharacter> onSpawnedPlayerCharacter;
        public Action<ModPlayerController> onSpawnedPlayerController;
        public Action<ModPlayerController> onDestroyedPlayerController;
        public Action<ModPlayerController, ModPlayerCharacter> onServerPlayerDied;
        public Action<ModConnection> onServerPlayerConnected;
        public Action<ModConnection> onServerPlayerDisconnected;
    }

    /// <summary>
    /// A mod's gamemode. On Awake the game puts its own gamemode beside it, which spawns the mod's
    /// player prefabs and asks this one where players spawn and whether they may respawn.
    /// </summary>
    public abstract class ModBaseGamemode : MonoBehaviour
    {
        public delegate void ModBaseGamemodePrepare(ModBaseGamemode gamemode, ModBaseGamemodeCallbacks callbacks);

        /// <summary>
        /// The event is static, so one subscriber added beforehand sees every gamemode that wakes;
        /// with none, the callbacks built in Awake are dropped and the virtuals are never reached
        /// through them.
        /// </summary>
        public static event ModBaseGamemodePrepare onPrepare;

        [SerializeField]
        private ModPlayerController modPlayerControllerPrefab;

        [SerializeField]
        private ModPlayerCharacter modPlayerCharacterPrefab;

        /// <summary>
        /// Not saved with the object; it is only set at runtime through AssignGamemode.
        /// </summary>
        [NonSerialized]
        private ModdableGamemode gamemode;

        private void Awake()
        {
            // A new callbacks object is made on every Awake, so each gamemode instance hands out
            // its own.
            ModBaseGamemodeCallbacks callbacks = new ModBaseGamemodeCallbacks();
            callbacks.onSpawnedPlayerCharacter = OnSpawnedPlayerCharacter;
            callbacks.onSpawnedPlayerController = OnSpawnedPlayerController;
            callbacks.onDestroyedPlayerController = OnDestroyedPlayerController;
            callbacks.onServerPlayerDied = OnServerPlayerDied;
            callbacks.onServerPlayerConnected = OnServerPlayerConnected;
            callbacks.onServerPlayerDisconnected = OnServerPlayerDisconnected;

            // Nothing here calls AssignGamemode; gamemode stays null until a subscriber or other
            // caller assigns it.
            onPrepare?.Invoke(this, callbacks);
        }

        public void AssignGamemode(ModdableGamemode gamemode)
        {
            this.gamemode = gamemode;
        }

        public ModPlayerController GetModPlayerControllerPrefab()
        {
            return modPlayerControllerPrefab;
        }

        public ModPlayerCharacter GetModPlayerCharacterPrefab()
        {
            return modPlayerCharacterPrefab;
        }

        /// <summary>
        /// Null leaves the choice to the game.
        /// </summary>
        public virtual ModPlayerCharacterSpawnPoint GetPlayerSpawnPoint(ModPlayerController playerController)
        {
            return null;
        }

        /// <summary>
        /// By default respawning is allowed; a mod overrides this to forbid it.
        /// </summary>
        public virtual bool IsRespawningAllowed()
        {
            return true;
        }

        protected virtual void OnSpawnedPlayerCharacter(ModPlayerController playerController, ModPlayerCharacter playerCharacter)
        {
        }

        protected virtual void OnSpawnedPlayerController(ModPlayerController playerController)
        {
        }

        protected virtual void OnDestroyedPlayerController(ModPlayerController playerController)
        {
        }

        protected virtual void OnServerPlayerDied(ModPlayerController playerController, ModPlayerCharacter playerCharacter)
        {
        }

        protected virtual void OnServerPlayerConnected(ModConnection connection)
        {
        }

        protected virtual void OnServerPlayerDisconnected(ModConnection connection)
        {
        }

        /// <summary>
        /// Throws a NullReferenceException if AssignGamemode has not been called yet; the same
        /// holds for the three methods below.
        /// </summary>
        public void SpawnPlayerCharacter(ModPlayerController playerController, Action<ModPlayerCharacter> onSpawned, bool bOwnerFocus = true)
        {
            gamemode.ModSpawnPlayerCharacter(playerController, onSpawned, bOwnerFocus);
        }

        /// <summary>
        /// spawnPoint may be null, as ModGamemode passes the result of GetPlayerSpawnPoint, which
        /// is null unless overridden.
        /// </summary>
        public void SpawnPlayerCharacter(ModPlayerController playerController, Action<ModPlayerCharacter> onSpawned, ModPlayerCharacterSpawnPoint spawnPoint, bool bOwnerFocus = true)
        {
            gamemode.ModSpawnPlayerCharacter(playerController, onSpawned, spawnPoint, bOwnerFocus);
        }

        public void RespawnPlayerCharacter(ModPlayerController playerController, ModPlayerCharacterSpawnPoint spawnPoint, bool bOwnerFocus = true)
        {
            gamemode.ModRespawnPlayerCharacter(playerController, spawnPoint, bOwnerFocus);
        }

        /// <summary>
        /// Both flags default to false and are passed on unchanged.
        /// </summary>
        public void DestroyPlayerCharacter(ModPlayerController playerController, bool bInvokeKillEvent = false, bool bVanish = false)
        {
            gamemode.ModDestroyPlayerCharacter(playerController, bInvokeKillEvent, bVanish);
        }
    }

    /// <summary>A mod's gamemode that spawns each player's character at its spawn point when their controller spawns.</summary>
    public class ModGamemode : ModBaseGamemode
    {
        protected override void OnSpawnedPlayerController(ModPlayerController playerController)
        {
            base.OnSpawnedPlayerController(playerController);
            // onSpawned is null, so nothing is called back when the character appears.
            SpawnPlayerCharacter(playerController, null, GetPlayerSpawnPoint(playerController));
        }
    }
}
