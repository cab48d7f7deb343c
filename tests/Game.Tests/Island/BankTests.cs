/*
 * A money bag paid as a reward is deposited at a bank in a session hosted by one player. The bank
 * prefab gets a trigger deposit wired into Bank and accepts only money bags. The player is
 * rewarded a 125 bag, takes it in the right hand, and the bag is sent into the deposit trigger.
 * The network is then pumped until the player's money reads 125.
 */
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using Game.Tests.Sandbox;
using UnityEngine;
using Xunit;

namespace Game.Tests.Island
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time, so this session never overlaps another
    /// networking test.
    /// </summary>
    [Collection("Networking")]
    public class BankTests
    {
        [Fact]
        public void AMoneyBagFromARewardIsDepositedAtTheBank()
        {
            // Disposing the rig ends the session, even when an assert throws.
            using (SandboxRig rig = IslandJobKit.Session())
            {
                PlayerController player = rig.HostPlayer;
                PlayerCharacter character = IslandJobKit.SpawnCharacter(rig, player);

                // The bank, taking money bags through its deposit.
                GameObject prefab = SessionKit.NetworkPrefab("Game/Prefabs/Bank/Bank.prefab", typeof(Bank));
                GameObject deposit = CabinetKit.Child(prefab, "Deposit", Vector3.zero);
                // As a trigger, the deposit reports overlaps instead of blocking the bag.
                deposit.AddComponent<BoxCollider>().isTrigger = true;
                CabinetKit.Set(prefab.GetComponent<Bank>(), "moneyDepositEvent", deposit.AddComponent<ColliderTriggerEvent>());
                CabinetKit.Set(prefab.GetComponent<Bank>(), "acceptedMoneyTypes", MoneyType.MoneyBag);
                Bank bank = IslandJobKit.Place<Bank>(prefab, new Vector3(0f, 0f, 10f));

                // The player is paid a bag, picks it up and carries it into the bank.
                UnitySingleton<RewardManager>.Instance.ServerReward(player, RewardType.MoneyBag, 125);
                Assert.True(NetTest.Pump(() => IslandJobKit.MoneyBags(rig).Count == 1), "not paid: " + string.Join(" | ", NetTest.Errors));
                MoneyBag bag = Object.FindObjectOfType<MoneyBag>();
                character.GetPlayerBody().GetRightHand().ForceGrab(bag.gameObject, null, true);
                // OnTriggerEnter is called directly with the bag's collider, so nothing waits on
                // physics contact.
                bank.GetComponentInChildren<ColliderTriggerEvent>().gameObject.SendMessage("OnTriggerEnter", bag.GetComponent<Collider>());
                // Depositing a 125 bag adds exactly 125 to a player who started with none.
                Assert.True(NetTest.Pump(() => player.GetPlayerControllerEmployment().GetLocalMoney() == 125), "not deposited: " + string.Join(" | ", NetTest.Errors));
                // The deposited bag is deactivated, not left in the world.
                Assert.False(bag.gameObject.activeSelf);
                Assert.True(NetTest.Errors.Count == 0, string.Join(" | ", NetTest.Errors));
            }
        }
    }
}
