/*
 * Checks the singleton lookup that boot relies on, using game classes that carry [UnitySingleton].
 * An instance placed in the scene is found, and a missing one of a creatable type is made exactly
 * once. A duplicate goes after a frame, a scene-only type is waited for rather than made, and a
 * found-only type stays absent. An instance kept across loads outlives a scene change while a
 * scene-bound one does not. Every test first calls EngineLoop.Reset, so no instance from an
 * earlier test is seen.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests.Framework
{
    /// <summary>
    /// The singleton rules the boot rests on, through game classes that carry [UnitySingleton].
    /// </summary>
    public class UnitySingletonTests
    {
        [Fact]
        public void InstancePlacedInTheScene_IsFound()
        {
            EngineLoop.Reset();
            JobDispensorManager placed = new GameObject("JobDispensorManager").AddComponent<JobDispensorManager>();

            // The instance is registered as soon as AddComponent returns, with no frame stepped
            // and without Instance being read first.
            Assert.True(UnitySingleton<JobDispensorManager>.InstanceExists);
            Assert.Same(placed, UnitySingleton<JobDispensorManager>.GetRawInstance());
            Assert.Same(placed, UnitySingleton<JobDispensorManager>.Instance);
        }

        [Fact]
        public void MissingGlobalInstance_IsCreatedOnce()
        {
            EngineLoop.Reset();
            Assert.False(UnitySingleton<JobDispensorManager>.InstanceExists);

            // The first read creates the object. The second read and TouchInstance reuse it, which
            // Assert.Single below confirms by counting the objects in the scene.
            JobDispensorManager first = UnitySingleton<JobDispensorManager>.Instance;
            JobDispensorManager second = UnitySingleton<JobDispensorManager>.Instance;
            UnitySingleton<JobDispensorManager>.TouchInstance();

            Assert.NotNull(first);
            Assert.Same(first, second);
            Assert.Single(Object.FindObjectsOfType<JobDispensorManager>());
        }

        [Fact]
        public void SecondInstance_IsDestroyed_WhenTheAttributeSaysSo()
        {
            EngineLoop.Reset();
            JobDispensorManager first = new GameObject("First").AddComponent<JobDispensorManager>();
            JobDispensorManager duplicate = new GameObject("Duplicate").AddComponent<JobDispensorManager>();
            // The duplicate is removed only once a frame runs, so the checks come after this step.
            EngineLoop.Step();

            // Unity's overloaded == reports a destroyed object as null, which is why these checks
            // use == instead of Assert.Null or NotNull on the managed reference.
            Assert.True(first != null);
            Assert.True(duplicate == null);
            Assert.Same(first, UnitySingleton<JobDispensorManager>.Instance);
        }

        [Fact]
        public void SceneOnlyInstance_IsNotCreated_AndIsWaitedFor()
        {
            EngineLoop.Reset();
            // For this type a read returns null instead of creating an instance.
            Assert.Null(UnitySingleton<ArcadeGamemodeSettingsManager>.Instance);

            ArcadeGamemodeSettingsManager touched = null;
            // With no instance present, the callback is held back and touched stays null.
            UnitySingleton<ArcadeGamemodeSettingsManager>.TouchInstanceAsync(x => touched = x);
            Assert.Null(touched);

            ArcadeGamemodeSettingsManager placed = new GameObject("Lobby settings").AddComponent<ArcadeGamemodeSettingsManager>();

            // Adding the component calls the waiting callback at once, before any frame is
            // stepped.
            Assert.Same(placed, touched);
            Assert.Same(placed, UnitySingleton<ArcadeGamemodeSettingsManager>.Instance);
        }

        [Fact]
        public void FoundOnlyInstanceMissingFromTheScene_IsNotCreated()
        {
            // The world manager and the minimap's icon renderer are the island's: where none is
            // placed (the arcade lobby), a read finds none, nothing asks for the island's chunk
            // scenes and no icons are baked without the island's map.
            EngineLoop.Reset();

            Assert.Null(UnitySingleton<WorldManager>.Instance);
            Assert.Null(UnitySingleton<MinimapIconRenderer>.Instance);
            // The reads above returned null and also created nothing.
            Assert.Empty(Object.FindObjectsOfType<WorldManager>());
            Assert.Empty(Object.FindObjectsOfType<MinimapIconRenderer>());
        }

        [Fact]
        public void InstanceNotDestroyedOnLoad_SurvivesASceneLoad()
        {
            EngineLoop.Reset();
            // A scene must be registered before LoadScene can find it.
            SceneManager.RegisterScene("Next");
            DynamicResolutionManager kept = UnitySingleton<DynamicResolutionManager>.Instance;
            JobDispensorManager sceneBound = UnitySingleton<JobDispensorManager>.Instance;

            SceneManager.LoadScene("Next");
            // The load is carried out over the following frames, so two steps run before the
            // checks.
            EngineLoop.Step();
            EngineLoop.Step();

            Assert.True(kept != null);
            Assert.Same(kept, UnitySingleton<DynamicResolutionManager>.Instance);
            // The scene-bound instance was destroyed by the load; the == check uses Unity's
            // destroyed-object equality.
            Assert.True(sceneBound == null);
        }
    }
}
