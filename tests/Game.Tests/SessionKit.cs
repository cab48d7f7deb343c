using System;
using System.Collections.Generic;
using System.Reflection;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using HawkNetworking;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace Game.Tests
{
    /// <summary>What the game sessions of the sandbox and race tests build alike.</summary>
    public static class SessionKit
    {
        /// <summary>
        /// A network prefab as the game registers one: found by its address and by its asset id,
        /// and listed in the session's network references.
        /// </summary>
        public static GameObject NetworkPrefab(List<AssetReference> networkReferences, string address, params Type[] components)
        {
            GameObject prefab = EngineLoop.NewPrefab(System.IO.Path.GetFileNameWithoutExtension(address), components);
            string guid = Guid.NewGuid().ToString();
            typeof(HawkNetworkBehaviour).GetField("assetID", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(prefab.GetComponent<HawkNetworkBehaviour>(), guid);
            Addressables.Register(address, prefab);
            Addressables.Register(guid, prefab);
            networkReferences.Add(new AssetReference(guid));
            return prefab;
        }

        /// <summary>The prompt canvas the end of a mode asks the host through.</summary>
        public static void RegisterPromptsCanvas()
        {
            GameObject prompts = EngineLoop.NewPrefab("Prompts-Canvas", typeof(UIPromptsCanvas));
            GameObject generic = CabinetKit.Child(prompts, "GenericPrompt", Vector3.zero);
            UIGenericPrompt genericPrompt = generic.AddComponent<UIGenericPrompt>();
            GameObject button = EngineLoop.NewPrefab("PromptButton", typeof(Button));
            CabinetKit.Child(button, "Text", Vector3.zero).AddComponent<TextMeshProUGUI>();
            CabinetKit.Set(genericPrompt, "promptButton", button);
            CabinetKit.Set(genericPrompt, "buttonLayout", CabinetKit.Child(generic, "Buttons", Vector3.zero).AddComponent<HorizontalLayoutGroup>());
            CabinetKit.Set(prompts.GetComponent<UIPromptsCanvas>(), "genericPrompt", genericPrompt);
            Resources.Register("Prefabs/UI/Prompts-Canvas", prompts);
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
