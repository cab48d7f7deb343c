/*
 * Three host-side checks of world pieces, each run in a fresh load context through Isolated.Run: a
 * rock face that plays its hit particle only for the tool type it allows, clue renderers that take
 * their found material when the save holds the trials as complete, and a prop whose destruction
 * plays a particle where it stood. Particle effects are counted through Played, which finds copies
 * of a particle prefab by name prefix. Each body wires its prefabs before session.Start, asserts
 * on the copies that session.Load returns, and ends by requiring that session.errors is empty.
 */
using System;
using System.Linq;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using UnityEngine;
using Xunit;

namespace Game.Tests.Island
{
    /// <summary>
    /// Pieces of the island's world as a host meets them: a mission's rock that only one kind of
    /// tool works, the trials' clue symbols in a world where the trials are done, and a prop's
    /// effect when it is destroyed.
    /// </summary>
    public class WorldPieceTests
    {
        /// <summary>
        /// Finds every BaseParticle in the scene, other than the prefab itself, whose name starts
        /// with the prefab's name; with the prefab Dust, a copy whose name begins with Dust counts
        /// and the prefab does not.
        /// </summary>
        private static BaseParticle[] Played(BaseParticle prefab)
        {
            return UnityEngine.Object.FindObjectsOfType<BaseParticle>().Where(x => x != prefab && x.name.StartsWith(prefab.name)).ToArray();
        }

        [Fact]
        public void ARockThatTakesPickaxesShowsAPickaxesHitAndNotAHammers()
        {
            Isolated.Run(typeof(WorldPieceTests), nameof(ARockThatTakesPickaxesShowsAPickaxesHitAndNotAHammersBody));
        }

        private static void ARockThatTakesPickaxesShowsAPickaxesHitAndNotAHammersBody()
        {
            var session = new HostSession();
            GameObject rock = SessionKit.NetworkPrefab("Game/Prefabs/Mission/Rock.prefab", typeof(StaticObject));
            GameObject face = CabinetKit.Child(rock, "Face", Vector3.zero);
            face.AddComponent<BoxCollider>();
            MissionCommonComponentHandTool target = face.AddComponent<MissionCommonComponentHandTool>();
            // The face allows only Pickaxe, so the Hammer tool below is the one expected to have
            // no effect.
            CabinetKit.Set(target, "allowType", HandTool.HandToolType.Pickaxe);
            BaseParticle dust = EngineLoop.NewPrefab("Dust", typeof(BaseParticle)).GetComponent<BaseParticle>();
            CabinetKit.Set(target, "hitFXPrefabs", new[] { dust });
            // The local function builds a tool prefab and sets the HandTool's toolType, so the two
            // tools differ only in name and type.
            GameObject Tool(string name, HandTool.HandToolType type)
            {
                GameObject tool = SessionKit.NetworkPrefab("Game/Prefabs/Tools/" + name + ".prefab", typeof(Rigidbody), typeof(BoxCollider), typeof(DynamicObject), typeof(HandTool));
                CabinetKit.Set(tool.GetComponent<HandTool>(), "toolType", type);
                return tool;
            }
            session.Start();
            // placed[1] is the hammer and placed[2] is the pickaxe, in the order passed.
            GameObject[] placed = session.Load(rock, Tool("Hammer", HandTool.HandToolType.Hammer), Tool("Pickaxe", HandTool.HandToolType.Pickaxe));
            GameObject hit = placed[0].transform.Find("Face").gameObject;
            NetTest.PumpFrames(40);

            void Hit(GameObject tool, Vector3 point)
            {
                Collider toolCollider = tool.GetComponent<Collider>();
                // Hit builds a Collision from the tool's collider with one contact at point,
                // normal up, sends OnCollisionEnter to the face directly, and then pumps five
                // frames.
                hit.SendMessage("OnCollisionEnter", new Collision(toolCollider, Vector3.zero, default, new ContactPoint(point, Vector3.up, hit.GetComponent<Collider>(), toolCollider)));
                NetTest.PumpFrames(5);
            }
            Hit(placed[1], new Vector3(1f, 0f, 0f));
            Assert.Empty(Played(dust));
            Hit(placed[2], new Vector3(2f, 0f, 0f));
            // The pickaxe hit at x = 2 has to spawn exactly one dust, placed at the contact point
            // rather than at the face's origin.
            Assert.Equal(new Vector3(2f, 0f, 0f), Assert.Single(Played(dust)).transform.position);
            Assert.True(session.errors.Count == 0, string.Join("\n", session.errors));
        }

        [Fact]
        public void TheTrialsDoneLightsEveryClueSymbol()
        {
            Isolated.Run(typeof(WorldPieceTests), nameof(TheTrialsDoneLightsEveryClueSymbolBody));
        }

        private static void TheTrialsDoneLightsEveryClueSymbolBody()
        {
            var session = new HostSession();
            Guid trials = Guid.NewGuid();
            var found = new Material(Shader.Find("Standard"));
            GameObject clues = EngineLoop.NewPrefab("Clues");
            AncientTrialMissionScrollClues symbols = clues.AddComponent<AncientTrialMissionScrollClues>();
            CabinetKit.Set(symbols, "ancientTrialMissionGUIDStr", trials.ToString());
            // StructArray builds two clue entries, PondCave and CoinCave, each with its own
            // renderer and the same found material.
            CabinetKit.Set(symbols, "scrollClues", CabinetKit.StructArray(typeof(AncientTrialMissionScrollCluesData),
                new[] { ("scrollType", (object)AncientTrialsScrollChestType.PondCave), ("renderer", CabinetKit.Child(clues, "Pond", Vector3.zero).AddComponent<MeshRenderer>()), ("foundMaterial", found) },
                new[] { ("scrollType", (object)AncientTrialsScrollChestType.CoinCave), ("renderer", CabinetKit.Child(clues, "Coin", Vector3.zero).AddComponent<MeshRenderer>()), ("foundMaterial", found) }));
            session.Start();
            // The world's save holds the trials as completed.
            SaveGameManager.Instance.GetSaveMissionData().Complete(trials);
            new GameObject("WorldMissionManager").AddComponent<WorldMissionManager>();

            clues = session.Load(clues)[0];
            NetTest.PumpFrames(2);
            // Both renderers have to hold that very found material instance, not a copy of it.
            Assert.All(clues.GetComponentsInChildren<MeshRenderer>(), x => Assert.Same(found, x.sharedMaterial));
            Assert.True(session.errors.Count == 0, string.Join("\n", session.errors));
        }

        [Fact]
        public void APropDestroyedOnTheHostPlaysItsDestroyEffect()
        {
            Isolated.Run(typeof(WorldPieceTests), nameof(APropDestroyedOnTheHostPlaysItsDestroyEffectBody));
        }

        private static void APropDestroyedOnTheHostPlaysItsDestroyEffectBody()
        {
            var session = new HostSession();
            GameObject prop = SessionKit.NetworkPrefab("Game/Prefabs/Props/CandyCane.prefab", typeof(Rigidbody), typeof(BoxCollider), typeof(DynamicObject));
            BaseParticle sparkle = EngineLoop.NewPrefab("Sparkle", typeof(BaseParticle)).GetComponent<BaseParticle>();
            CabinetKit.Set(CabinetKit.Child(prop, "Effect", Vector3.zero).AddComponent<DynamicObjectDestroyPlayParticle>(), "baseParticlePrefab", sparkle);
            // The prop is placed at (0, 0, 3), which is where the effect is expected to appear.
            prop.transform.position = new Vector3(0f, 0f, 3f);
            session.Start();
            DynamicObject placed = session.Load(prop)[0].GetComponent<DynamicObject>();

            // Destroys the placed copy on the host; exactly one sparkle then has to appear, at the
            // prop's position.
            placed.DestroyGameObject();
            Assert.True(NetTest.Pump(() => Played(sparkle).Length == 1), string.Join("\n", session.errors));
            Assert.Equal(new Vector3(0f, 0f, 3f), Played(sparkle)[0].transform.position);
            Assert.True(session.errors.Count == 0, string.Join("\n", session.errors));
        }
    }
}
