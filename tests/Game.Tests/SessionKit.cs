using System;
using System.Collections.Generic;
using System.Linq;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using HawkNetworking;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Game.Tests
{
    /// <summary>What the game sessions of the sandbox and race tests build alike.</summary>
    public static class SessionKit
    {
        public const string GameNetworkBehaviours = "Game/RegisteredBehaviours.asset";
        public const string ArcadeNetworkBehaviours = "Arcade/RegisteredBehaviours.asset";

        /// <summary>
        /// A network prefab of the session's own content, registered as the game registers one:
        /// found by its address and by its asset id, and listed in the game's registered
        /// behaviours that the start registers; the managers already up, which registered that
        /// list when they loaded it, register it too.
        /// </summary>
        public static GameObject NetworkPrefab(string address, params Type[] components)
        {
            GameObject prefab = EngineLoop.NewPrefab(System.IO.Path.GetFileNameWithoutExtension(address), components);
            string guid = Guid.NewGuid().ToString();
            prefab.GetComponent<HawkNetworkBehaviour>().SetAssetId_Internal(guid);
            Addressables.Register(address, prefab);
            Addressables.Register(guid, prefab);
            var references = new List<AssetReference>(NetworkReferences(GameNetworkBehaviours)) { new AssetReference(guid) };
            CabinetKit.Set(Registered<WobblyNetworkBehavioursData>(GameNetworkBehaviours), "networkBehaviourReferences", references.ToArray());
            foreach (HawkNetworkManager manager in UnityEngine.Object.FindObjectsOfType<HawkNetworkManager>())
            {
                manager.RegisterPrefab(prefab.GetComponent<HawkNetworkBehaviour>());
            }
            return prefab;
        }

        /// <summary>The network prefabs that registered-behaviours data lists.</summary>
        public static AssetReference[] NetworkReferences(string address)
        {
            return CabinetKit.Get<AssetReference[]>(Registered<WobblyNetworkBehavioursData>(address), "networkBehaviourReferences");
        }

        /// <summary>What the start registered under an address.</summary>
        public static T Registered<T>(string address) where T : UnityEngine.Object
        {
            return Addressables.LoadAssetAsync<T>(address).WaitForCompletion();
        }

        /// <summary>The buttons of the prompt the host is shown.</summary>
        public static List<GameObject> PromptButtons()
        {
            UIGenericPrompt generic = CabinetKit.Get<UIGenericPrompt>(UnitySingleton<UIPromptsCanvas>.Instance, "genericPrompt");
            return generic && generic.IsShowing() ? CabinetKit.Get<List<GameObject>>(generic, "buttons") : new List<GameObject>();
        }

        /// <summary>
        /// The player's UI is an asynchronous load that the engine completes frames after the
        /// request, once the player's camera exists: the session waits for each local player's UI.
        /// </summary>
        public static void AwaitLocalPlayersUI()
        {
            bool Delivered()
            {
                foreach (PlayerController controller in UnityEngine.Object.FindObjectsOfType<PlayerController>())
                {
                    if (controller.IsLocal() && !controller.GetPlayerBasedUI())
                    {
                        return false;
                    }
                }
                return true;
            }

            if (!NetTest.Pump(Delivered))
            {
                throw new InvalidOperationException("The players' UI did not arrive: " + string.Join(" | ", NetTest.Errors));
            }
        }
    }
}
