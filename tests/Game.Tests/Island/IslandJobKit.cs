using System;
using System.Collections.Generic;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using Game.Tests.Sandbox;
using Game.Tests.Start;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace Game.Tests.Island
{
    /// <summary>
    /// What the island's jobs need beside a session whose players can work (their controllers
    /// carry their employment): the managers a job's start and pay reach, as the island's scene
    /// holds them, the money bags pay comes in, and a job's dispensor, whose job a player takes through its offer.
    /// </summary>
    public static class IslandJobKit
    {
        public const string MoneyBagAddress = "Game/Prefabs/Props/MoneyBag.prefab";

        public static SandboxRig Session(bool withClient = false)
        {
            SandboxRig rig = SandboxRig.Build(withClient, false, typeof(PlayerControllerEmployment));
            new GameObject("JobDispensorManager").AddComponent<JobDispensorManager>();
            new GameObject("WorldMissionManager").AddComponent<WorldMissionManager>();
            new GameObject("MusicManager").AddComponent<MusicManager>();
            Place<RewardManager>(SessionKit.Registered<GameObject>("Game/Prefabs/Manager/RewardManager.prefab"), Vector3.zero);
            return rig;
        }

        /// <summary>The player's character, its body solid (a money bag is paid out above it).</summary>
        public static PlayerCharacter SpawnCharacter(SandboxRig rig, PlayerController player)
        {
            PlayerCharacter character = rig.SpawnCharacter(player);
            player.GetPlayerTransform().gameObject.AddComponent<CapsuleCollider>();
            return character;
        }

        /// <summary>The host places a networked object of the world, as the game spawns one.</summary>
        public static T Place<T>(GameObject prefab, Vector3 position) where T : Component
        {
            HawkNetworkBehaviour placed = null;
            global::NetworkPrefab.SpawnNetworkPrefab(prefab, x => placed = x, position);
            if (!NetTest.Pump(() => placed))
            {
                throw new InvalidOperationException(prefab.name + " was not placed: " + string.Join(" | ", NetTest.Errors));
            }
            return placed.GetComponent<T>();
        }

        /// <summary>The job's dispensor in the world, dispensing the mission prefab.</summary>
        public static TDispensor Dispensor<TDispensor, TMission>(GameObject missionPrefab)
            where TDispensor : JobDispensor<TMission> where TMission : JobMission
        {
            GameObject prefab = SessionKit.NetworkPrefab("Game/Prefabs/Job/" + typeof(TDispensor).Name + ".prefab", typeof(TDispensor));
            CabinetKit.Set(prefab.GetComponent<TDispensor>(), "jobMissionPrefabs", new[] { missionPrefab.GetComponent<TMission>() });
            return Place<TDispensor>(prefab, Vector3.zero);
        }

        /// <summary>
        /// The player asks the dispensor for its job, as interacting with it does, and clicks the
        /// offer's accept button; the players near the one who accepts join the job.
        /// </summary>
        public static void TakeJob(JobDispensorBehaviour dispensor, PlayerController player)
        {
            dispensor.RequestJob(player);
            UIJobInfo offer = player.GetPlayerBasedUI().GetUIJobCanvas().GetUIJobInfo();
            if (!NetTest.Pump(() => offer.GetActiveJobInfo() && offer.GetActiveJobInfo().IsShowing()))
            {
                throw new InvalidOperationException("No job offer: " + string.Join(" | ", NetTest.Errors));
            }
            MenuPlayer.Press(CabinetKit.Get<Button>(offer.GetActiveJobInfo(), "acceptJobButton"));
        }

        /// <summary>The money in the bags the host paid out so far, in the order they came.</summary>
        public static List<int> MoneyBags(SandboxRig rig)
        {
            var bags = new List<MoneyBag>(UnityEngine.Object.FindObjectsOfType<MoneyBag>());
            bags.RemoveAll(x => !ReferenceEquals(x.networkObject.GetNetworkManager(), rig.host));
            bags.Sort((a, b) => a.networkObject.GetNetworkID().CompareTo(b.networkObject.GetNetworkID()));
            return bags.ConvertAll(x => CabinetKit.Get<int>(x, "money"));
        }
    }
}
