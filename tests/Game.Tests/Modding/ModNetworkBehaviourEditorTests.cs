/*
 * Checks, by driving a behaviour's inspector for one GUI pass, when it writes a prefab asset GUID
 * into that behaviour's asset id and what it then marks as changed. Each test builds prefabs,
 * registers them under asset paths to get their GUIDs, optionally opens a prefab stage or switches
 * to play mode, inspects, and then compares the raw id and the dirty flags. The constructor clears
 * the shared editor registries and stage before every test, so no GUID, dirty flag or open stage
 * carries over between tests.
 */
using System;
using ModWobblyLife;
using ModWobblyLife.Network;
using ModWobblyLifeEditor;
using UnityEditor;
using UnityEditor.Experimental.SceneManagement;
using UnityEditor.SceneManagement;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests.Modding
{
    /// <summary>
    /// The inspector of a mod network behaviour (part 006) gives it the asset GUID of the prefab it is
    /// on as its asset id, in edit mode, through the editor stand-in.
    /// </summary>
    public class ModNetworkBehaviourEditorTests : IDisposable
    {
        /// <summary>
        /// Shared by the tests that need a plain prefab; tests that need other prefabs register
        /// them under paths of their own.
        /// </summary>
        private const string CratePath = "Assets/Mod/Prefabs/Crate.prefab";

        /// <summary>
        /// Starts every test in edit mode, with no registered assets or prefabs, no open prefab
        /// stage and no dirty scenes, because the editor only acts in edit mode.
        /// </summary>
        public ModNetworkBehaviourEditorTests()
        {
            EngineLoop.Reset();
            AssetDatabase.ClearRegisteredAssets();
            PrefabUtility.ClearRegisteredPrefabs();
            PrefabStageUtility.ClosePrefabStage();
            EditorSceneManager.ClearDirtyScenes();
            EditorApplication.isPlaying = false;
        }

        /// <summary>
        /// Leaves play mode on and any prefab stage closed once a test has finished.
        /// </summary>
        public void Dispose()
        {
            EditorApplication.isPlaying = true;
            PrefabStageUtility.ClosePrefabStage();
        }

        /// <summary>
        /// One call is one inspector GUI pass. That pass is where the editor writes the id, so
        /// tests that inspect twice check what a repeated pass does.
        /// </summary>
        private static void Inspect(Object target)
        {
            Editor.CreateEditor(target).OnInspectorGUI();
        }

        [Fact]
        public void TheInspector_IsTheModNetworkBehaviourEditor_ForSubclassesToo()
        {
            ModNetworkBehaviour behaviour = new GameObject("Plain").AddComponent<ModNetworkBehaviour>();
            ModDynamicObject dynamicObject = new GameObject("Dynamic").AddComponent<ModDynamicObject>();

            Assert.IsType<ModNetworkBehaviourEditor>(Editor.CreateEditor(behaviour));
            Assert.IsType<ModNetworkBehaviourEditor>(Editor.CreateEditor(dynamicObject));
        }

        [Fact]
        public void OnAPrefab_TheAssetGuidBecomesTheAssetId_AndThePrefabIsMarkedChanged()
        {
            // The expected value is whatever GUID the registration returns, not a fixed string.
            GameObject prefab = EngineLoop.NewPrefab("Crate", typeof(ModNetworkBehaviour));
            string guid = PrefabUtility.RegisterPrefabAsset(prefab, CratePath);
            ModNetworkBehaviour behaviour = prefab.GetComponent<ModNetworkBehaviour>();

            Inspect(behaviour);

            Assert.Equal(guid, behaviour.GetAssetIdRaw());
            // The id changed on the prefab root, so the root itself is flagged as changed.
            Assert.True(EditorUtility.IsDirty(prefab));
            // A prefab asset lives in no scene, so there is no scene to mark.
            Assert.False(prefab.scene.IsValid());
        }

        [Fact]
        public void OnAChildOfAPrefab_ThePrefabsGuidBecomesTheAssetId()
        {
            GameObject prefab = EngineLoop.NewPrefab("Cart");
            GameObject wheel = EngineLoop.NewPrefab("Wheel", typeof(ModNetworkBehaviour));
            // Registering the parent after parenting makes the child part of the Cart asset, so
            // the child gets Cart's GUID rather than one of its own.
            wheel.transform.SetParent(prefab.transform, false);
            string guid = PrefabUtility.RegisterPrefabAsset(prefab, "Assets/Mod/Prefabs/Cart.prefab");
            ModNetworkBehaviour behaviour = wheel.GetComponent<ModNetworkBehaviour>();

            Inspect(behaviour);

            Assert.Equal(guid, behaviour.GetAssetIdRaw());
            Assert.True(EditorUtility.IsDirty(wheel));
        }

        [Fact]
        public void WhenTheIdIsAlreadyTheGuid_NothingIsMarkedChanged()
        {
            GameObject prefab = EngineLoop.NewPrefab("Crate", typeof(ModNetworkBehaviour));
            string guid = PrefabUtility.RegisterPrefabAsset(prefab, CratePath);
            ModNetworkBehaviour behaviour = prefab.GetComponent<ModNetworkBehaviour>();

            // The first pass writes the GUID and dirties the prefab. Clearing the flag and
            // inspecting again shows that a pass finding an equal id marks nothing.
            Inspect(behaviour);
            EditorUtility.ClearDirty(prefab);
            Inspect(behaviour);

            Assert.Equal(guid, behaviour.GetAssetIdRaw());
            Assert.False(EditorUtility.IsDirty(prefab));
        }

        [Fact]
        public void InPrefabEditingMode_TheStagesGuidBecomesTheAssetId_AndTheSceneIsMarkedOnlyOnChange()
        {
            GameObject prefab = EngineLoop.NewPrefab("Lamp", typeof(ModNetworkBehaviour));
            string guid = PrefabUtility.RegisterPrefabAsset(prefab, "Assets/Mod/Prefabs/Lamp.prefab");
            // The prefab's contents, opened for editing, are objects in a scene.
            ModNetworkBehaviour contents = new GameObject("Lamp").AddComponent<ModNetworkBehaviour>();
            // The stage is opened with a scene object as its contents, so the GUID must come from
            // the stage's asset path, not from the registered prefab object.
            PrefabStageUtility.OpenPrefabStage("Assets/Mod/Prefabs/Lamp.prefab", contents.gameObject);

            Inspect(contents);

            Assert.Equal(guid, contents.GetAssetIdRaw());
            Assert.True(EditorUtility.IsDirty(contents.gameObject));
            // Unlike a prefab asset, the stage contents live in a scene, so that scene is marked
            // as well.
            Assert.True(EditorSceneManager.IsSceneMarkedDirty(contents.gameObject.scene));

            // Both flags are reset so the second pass alone decides whether anything is marked
            // again.
            EditorUtility.ClearDirty(contents.gameObject);
            EditorSceneManager.ClearDirtyScenes();
            Inspect(contents);

            Assert.False(EditorUtility.IsDirty(contents.gameObject));
            Assert.False(EditorSceneManager.IsSceneMarkedDirty(contents.gameObject.scene));
        }

        [Fact]
        public void AnInstanceOfAPrefabThatIsNoVariant_IsLeftAlone()
        {
            GameObject prefab = EngineLoop.NewPrefab("Crate", typeof(ModNetworkBehaviour));
            PrefabUtility.RegisterPrefabAsset(prefab, CratePath);
            // An instance placed from a prefab that is not a variant, given an id that is not a
            // GUID. After inspection the id and every flag must be unchanged.
            ModNetworkBehaviour instance = (ModNetworkBehaviour)PrefabUtility.InstantiatePrefab(prefab.GetComponent<ModNetworkBehaviour>());
            instance.SetAssetId_Internal("from-the-prefab");

            Inspect(instance);

            Assert.Equal("from-the-prefab", instance.GetAssetIdRaw());
            Assert.False(EditorUtility.IsDirty(instance.gameObject));
            Assert.False(EditorSceneManager.IsSceneMarkedDirty(instance.gameObject.scene));
        }

        [Fact]
        public void AVariantPrefab_GetsItsOwnGuid()
        {
            GameObject basePrefab = EngineLoop.NewPrefab("Crate", typeof(ModNetworkBehaviour));
            string baseGuid = PrefabUtility.RegisterPrefabAsset(basePrefab, CratePath);
            GameObject variant = EngineLoop.NewPrefab("Crate Red", typeof(ModNetworkBehaviour));
            string variantGuid = PrefabUtility.RegisterPrefabVariant(variant, "Assets/Mod/Prefabs/Crate Red.prefab", basePrefab);
            ModNetworkBehaviour behaviour = variant.GetComponent<ModNetworkBehaviour>();
            // The variant starts out carrying the base prefab's GUID; inspection must replace it
            // with the variant's own GUID.
            behaviour.SetAssetId_Internal(baseGuid);

            Inspect(behaviour);

            Assert.Equal(variantGuid, behaviour.GetAssetIdRaw());
            Assert.True(EditorUtility.IsDirty(variant));
        }

        [Fact]
        public void InPlayMode_TheIdIsNotTouched()
        {
            GameObject prefab = EngineLoop.NewPrefab("Crate", typeof(ModNetworkBehaviour));
            PrefabUtility.RegisterPrefabAsset(prefab, CratePath);
            ModNetworkBehaviour behaviour = prefab.GetComponent<ModNetworkBehaviour>();
            // Play mode is switched on after setup, so only the inspection itself runs in play
            // mode.
            EditorApplication.isPlaying = true;

            Inspect(behaviour);

            // The id was never set, so it stays null or empty.
            Assert.True(string.IsNullOrEmpty(behaviour.GetAssetIdRaw()));
            Assert.False(EditorUtility.IsDirty(prefab));
        }
    }
}
