/*
 * Bridges mod-side components to the game's own runtime components. While enabled, it subscribes
 * to the static prepare events raised by the mod types. For each one it attaches the matching game
 * component (network behaviour, transform sync, surface, camera focus, platform, gamemode or UI)
 * and hands it back to the mod object. Before a scene initialises on the network manager, it also
 * prepares each ModNetworkBehaviour already in that scene. OnModNetworkBehaviourPrepare_Internal
 * is the shared step that picks or reuses the HawkNetworkBehaviour for the behaviour, prefab and
 * transform sync paths.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;
using UMod;
using ModWobblyLife;
using ModWobblyLife.UI;
using ModWobblyLife.Network;
using UnityEngine.SceneManagement;
using ModWobblyLife.Audio;

[DisallowMultipleComponent]
public class ModManagerHandler : MonoBehaviour
{
    /// <summary>
    /// Static lists reused by OnPreInitalizeScene, cleared before each fill so results from earlier
    /// scenes or roots never carry over.
    /// </summary>
    static List<GameObject> staticBehavioursCache = new List<GameObject>();
    static List<ModNetworkBehaviour> staticModBehavioursCache = new List<ModNetworkBehaviour>();

    /// <summary>
    /// Each handler added in EnableCallbacks is removed in DisableCallbacks; the events are static,
    /// so a handler left subscribed would still be called after this component is disabled.
    /// </summary>
    private void OnEnable()
    {
        EnableCallbacks();
    }

    private void OnDisable()
    {
        DisableCallbacks();
    }

    void EnableCallbacks()
    {
        ModNetworkBehaviour.onPrepare += OnModNetworkBehaviourPrepare;
        ModNetworkBehaviour.onPreparePrefab += OnModNetworkBehaviourPreparePrefab;
        ModNetworkObject.onRegisterRPC += OnModObjectRegisterRPC;
        ModTransformSync.onPrepare += OnModTransformSyncPrepare;
        ModSurfaceMaterial.onPrepare += OnModSurfaceMaterialPrepare;
        ModCameraFocus.onPrepare += OnModCameraFocusPrepare;
        ModPlatform.onPrepare += OnModPlatformPrepare;
        ModBaseGamemode.onPrepare += OnModGamemodePrepare;
        ModNetworkManager.onPrepare += OnModNetworkManagerPrepare;
        ModUIElement.onPrepare += OnModUIElementPrepare;

        // The scene hook is attached only if a network manager exists at enable time; one created
        // later does not get it until this component is enabled again.
        if (HawkNetworkManager.DefaultInstance)
        {
            HawkNetworkManager.DefaultInstance.onPreInitalizeScene += OnPreInitalizeScene;
        }

    }

    void DisableCallbacks()
    {
        ModNetworkBehaviour.onPrepare -= OnModNetworkBehaviourPrepare;
        ModNetworkBehaviour.onPreparePrefab -= OnModNetworkBehaviourPreparePrefab;
        ModNetworkObject.onRegisterRPC -= OnModObjectRegisterRPC;
        ModTransformSync.onPrepare -= OnModTransformSyncPrepare;
        ModSurfaceMaterial.onPrepare -= OnModSurfaceMaterialPrepare;
        ModCameraFocus.onPrepare -= OnModCameraFocusPrepare;
        ModPlatform.onPrepare -= OnModPlatformPrepare;
        ModBaseGamemode.onPrepare -= OnModGamemodePrepare;
        ModNetworkManager.onPrepare -= OnModNetworkManagerPrepare;
        ModUIElement.onPrepare -= OnModUIElementPrepare;

        if (HawkNetworkManager.DefaultInstance)
        {
            HawkNetworkManager.DefaultInstance.onPreInitalizeScene -= OnPreInitalizeScene;
        }

    }

    /// <summary>
    /// Searches every root object of the scene, inactive children included, and calls
    /// ModPrepare(false) on each ModNetworkBehaviour it finds.
    /// </summary>
    void OnPreInitalizeScene(Scene scene, LoadSceneMode loadMode)
    {
        staticBehavioursCache.Clear();
        scene.GetRootGameObjects(staticBehavioursCache);

        foreach (GameObject staticObject in staticBehavioursCache)
        {
            staticModBehavioursCache.Clear();
            staticObject.GetComponentsInChildren(true, staticModBehavioursCache);

            foreach (ModNetworkBehaviour modNetworking in staticModBehavioursCache)
            {
                modNetworking.ModPrepare(false);
            }
        }
    }

    #region ModAssigns
    void OnModPlatformPrepare(ModPlatform modPlatform)
    {
        ModdablePlatform moddablePlatform = modPlatform.gameObject.AddComponent<ModdablePlatform>();

        if (moddablePlatform)
        {
            moddablePlatform.AssignModPlatform(modPlatform);
        }
    }

    void OnModCameraFocusPrepare(ModCameraFocus modCameraFocus)
    {
        CameraFocus.Mod_Convert(modCameraFocus);
    }

    /// <summary>
    /// Player-based canvases and elements get no component here; other ModUICanvas objects get a
    /// UICanvas, and all remaining elements get a plain UIElement.
    /// </summary>
    void OnModUIElementPrepare(ModUIElement modUIElement)
    {
        Type elementType = null;

        if (modUIElement is ModUIPlayerBasedCanvas == false && modUIElement is ModUIPlayerBasedElement == false)
        {
            if (modUIElement is ModUICanvas)
            {
                elementType = typeof(UICanvas);
            }
            else
            {
                elementType = typeof(UIElement);
            }
        }

        if (elementType != null)
        {
            UIElement element = modUIElement.gameObject.AddComponent(elementType) as UIElement;

            if (element)
            {
                modUIElement.AssignUIElement(element);
            }
        }
    }

    void OnModSurfaceMaterialPrepare(ModSurfaceMaterial surfaceMaterial)
    {
        WobblySurfaceMaterial wobblySurfaceMaterial = surfaceMaterial.gameObject.AddComponent<WobblySurfaceMaterial>();

        if (wobblySurfaceMaterial)
        {
            wobblySurfaceMaterial.SetWobblySurface(surfaceMaterial.GetSurface());
        }
    }

    /// <summary>
    /// Each prepare call adds new handlers that register mod behaviours as network prefabs when the
    /// mod asks. Unregistering is skipped whenever no network manager instance exists.
    /// </summary>
    void OnModNetworkManagerPrepare(ModNetworkManager modNetworkManager)
    {
        modNetworkManager.registerBehaviour += (ModNetworkBehaviour x) =>
        {
            HawkNetworkManager.DefaultInstance.RegisterPrefab(x.GetNetworkBehaviourRaw() as HawkNetworkBehaviour);
        };

        modNetworkManager.unregisterBehaviour += (ModNetworkBehaviour x) =>
        {
            if (HawkNetworkManager.InstanceExists)
            {
                HawkNetworkManager.DefaultInstance.UnregisterPrefab(x.GetNetworkBehaviourRaw() as HawkNetworkBehaviour);
            }           
        };
    }   

    /// <summary>
    /// The gamemode component receives the mod's callbacks before it is assigned back to the mod
    /// gamemode.
    /// </summary>
    void OnModGamemodePrepare(ModBaseGamemode gamemode, ModBaseGamemodeCallbacks callbacks)
    {
        ModdableGamemode moddableGamemode = gamemode.gameObject.AddComponent<ModdableGamemode>();
        moddableGamemode.AssignModCallbacks(callbacks);
        gamemode.AssignGamemode(moddableGamemode);
    }

    /// <summary>
    /// A transform sync needs a network behaviour on the same object. If none exists, one is
    /// created from the neighbouring ModNetworkBehaviour, and without that component the sync is
    /// not set up at all.
    /// </summary>
    void OnModTransformSyncPrepare(ModTransformSync modTransformSync)
    {
        if (!modTransformSync.GetComponent<HawkNetworkBehaviour>())
        {
            ModNetworkBehaviour modNetworking = modTransformSync.GetComponent<ModNetworkBehaviour>();

            if (!modNetworking)
            {
                Debug.LogError($"{typeof(ModTransformSync)} must have a {typeof(ModNetworkBehaviour)} next to it for it to work");
                return;
            }

            HawkNetworkBehaviour hawkNetworkBehaviour = OnModNetworkBehaviourPrepare_Internal(modNetworking);

            if (!hawkNetworkBehaviour)
            {
                Debug.LogError("Something went wrong");
                return;
            }
        }

        HawkTransformSync hawkTransformSync = modTransformSync.gameObject.AddComponent<HawkTransformSync>();
        hawkTransformSync.SetupViaMod(modTransformSync);
    }

    /// <summary>
    /// Hooks the mod's RPC registration, network start and network post callbacks onto the network
    /// behaviour's events before assigning the behaviour back to the mod object.
    /// </summary>
    void OnModNetworkBehaviourPrepare(ModNetworkBehaviour modNetworkBehaviour, Action<object> registerRPCs, Action<object> networkStart, Action<object> networkPost)
    {
        HawkNetworkBehaviour hawkNetworkBehaviour = OnModNetworkBehaviourPrepare_Internal(modNetworkBehaviour);

        hawkNetworkBehaviour.registerRPCs.AddCallback(registerRPCs);
        hawkNetworkBehaviour.networkStart.AddCallback(networkStart);
        hawkNetworkBehaviour.networkPost.AddCallback(networkPost);

        modNetworkBehaviour.AssignNetworkBehaviour(hawkNetworkBehaviour);
    }

    void OnModNetworkBehaviourPreparePrefab(ModNetworkBehaviour modNetworkBehaviour)
    {
        HawkNetworkBehaviour networkBehaviour = OnModNetworkBehaviourPrepare_Internal(modNetworkBehaviour);
        
        modNetworkBehaviour.AssignNetworkBehaviour(networkBehaviour);
    }    

    /// <summary>
    /// Reuses a HawkNetworkBehaviour already on the object; otherwise it picks one by mod type.
    /// ModDynamicObject gets a DynamicObject whose WorldDynamicObject, if present, has scene
    /// changes and scene moves on chunk change both turned off. ModWardrobe gets a Wardrobe that
    /// shows all clothes unless the mod limits it to unlocked ones. Anything else gets a
    /// StaticObject.
    /// </summary>
    HawkNetworkBehaviour OnModNetworkBehaviourPrepare_Internal(ModNetworkBehaviour modNetworkBehaviour)
    {
        HawkNetworkBehaviour networkBehaviour = modNetworkBehaviour.gameObject.GetComponent<HawkNetworkBehaviour>();


        if (!networkBehaviour)
        {
            if (modNetworkBehaviour is ModDynamicObject)
            {
                networkBehaviour = modNetworkBehaviour.gameObject.AddComponent<DynamicObject>();

                WorldDynamicObject worldDynamicObject = networkBehaviour.GetComponent<WorldDynamicObject>();
                if (worldDynamicObject)
                {
                    worldDynamicObject.SetAllowedSceneChanged(false);
                    worldDynamicObject.SetMoveSceneOnChunkChanged(false);
                }
            }
            else if (modNetworkBehaviour is ModWardrobe)
            {
                ModWardrobe modWardrobePrefab = modNetworkBehaviour as ModWardrobe;

                if (modWardrobePrefab)
                {
                    Wardrobe wardrobe = modNetworkBehaviour.gameObject.AddComponent<Wardrobe>();

                    if (wardrobe)
                    {
                        wardrobe.SetShowAllClothes(!modWardrobePrefab.IsShowOnlyUnlockedClothes());
                    }

                    networkBehaviour = wardrobe;
                }
            }
            else
            {
                networkBehaviour = modNetworkBehaviour.gameObject.AddComponent<StaticObject>();
            }
        }

        return networkBehaviour;
    }

    /// <summary>
    /// Wraps the mod callback so it receives the reader and RPC info as plain objects. A validate
    /// callback takes precedence over a mask, and a zero mask with no callback registers the RPC
    /// without validation; the byte returned is whatever RegisterRPC assigns.
    /// </summary>
    byte OnModObjectRegisterRPC(Action<object, object> callback, object networkObject, ModNetworkObject.ModRPCValidateCallback validateCallback, ModRPCValidateMask validateMask)
    {
        HawkNetworkObject hawkNetworkObject = networkObject as HawkNetworkObject;

        HawkNetworkObject.RPCCallback rpcCallback = (reader, rpcInfo) =>
        {
            callback?.Invoke(reader, rpcInfo);
        };

        if (validateCallback != null)
        {
            return hawkNetworkObject.RegisterRPC(rpcCallback, (x) =>
            {
                return validateCallback(new ModRPCValidateInfo(x));
            });
        }

        if(validateMask != 0)
        {
            return hawkNetworkObject.RegisterRPC(rpcCallback, validateMask);
        }

        return hawkNetworkObject.RegisterRPC(rpcCallback);
    }
    #endregion ModAssigns
}
