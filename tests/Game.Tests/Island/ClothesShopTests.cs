using System;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using Game.Tests.Sandbox;
using Rewired;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace Game.Tests.Island
{
    /// <summary>The start's clothes at a clothes shop: bought with the player's money, and worn with their abilities.</summary>
    [Collection("Networking")]
    public class ClothesShopTests
    {
        [Fact]
        public void ACapIsRefusedWithTooLittleMoneyThenBought()
        {
            using (SandboxRig rig = IslandJobKit.Session())
            {
                PlayerController player = rig.HostPlayer;
                IslandJobKit.SpawnCharacter(rig, player);
                (ClothesShop shop, AssetReference cap) = TryOn(player, "Cap", 50);

                // With no money the purchase is refused; once paid, the cap is bought for its price.
                shop.Buy(player);
                NetTest.PumpFrames(10);
                Assert.False(player.GetPlayerControllerUnlocker().IsClothingUnlocked(cap));
                Assert.Equal(0, player.GetPlayerControllerEmployment().GetLocalMoney());

                UnitySingleton<RewardManager>.Instance.ServerReward(player, RewardType.Money, 80);
                shop.Buy(player);
                Assert.True(NetTest.Pump(() => player.GetPlayerControllerUnlocker().IsClothingUnlocked(cap)), "not bought: " + string.Join(" | ", NetTest.Errors));
                Assert.Equal(30, player.GetPlayerControllerEmployment().GetLocalMoney());
            }
        }

        [Fact]
        public void AJetpackWornFiresUntilItsFuelRunsOut()
        {
            using (SandboxRig rig = IslandJobKit.Session())
            {
                PlayerController player = rig.HostPlayer;
                PlayerCharacter character = IslandJobKit.SpawnCharacter(rig, player);
                ClothesShop shop = TryOn(player, "Jetpack", 0).Item1;
                shop.Buy(player);
                Assert.True(NetTest.Pump(() => !player.GetPlayerControllerInteractor().HasEnteredAction()), "still in the changing room");
                NetTest.PumpFrames(10);
                ClothingJetpack worn = character.GetPlayerCharacterCustomize().GetClothingTop().GetComponent<ClothingJetpack>();

                // The player holds jump: the jetpack fires, and stops once its 3.5 s of fuel are spent.
                Player input = player.GetPlayerControllerInputManager().GetRewiredPlayer();
                input.SetButtonStandIn("Jump", true);
                Assert.True(NetTest.Pump(() => worn.GetCustomBit(0)), "the jetpack did not fire");
                float firedAt = Time.time;
                Assert.True(NetTest.Pump(() => !worn.GetCustomBit(0), 20000), "the jetpack never ran out");
                Assert.InRange(Time.time - firedAt, 3.4f, 3.7f);
            }
        }

        /// <summary>
        /// The player enters the changing room of a clothes shop selling one of the start's clothes
        /// at a price, and tries the piece on.
        /// </summary>
        private static (ClothesShop, AssetReference) TryOn(PlayerController player, string clothing, int price)
        {
            AssetReference piece = Array.Find(CabinetKit.Get<ClothingAssetReference[]>(SessionKit.Registered<AllClothingAssetReferences>("Game/ScriptableObject/Data/AllClothingAssetReferences.asset"), "clothings"),
                x => SessionKit.Registered<GameObject>(CabinetKit.Get<AssetReference>(x.clothingPrefab, "reference").AssetGUID).name == clothing) is ClothingAssetReference found
                ? CabinetKit.Get<AssetReference>(found.clothingPrefab, "reference") : null;
            bool bHat = SessionKit.Registered<GameObject>(piece.AssetGUID).GetComponent<ClothingHat>();
            ShopClothesTypeCatalog items = bHat ? ScriptableObject.CreateInstance<ShopClothesHatCatalog>() : ScriptableObject.CreateInstance<ShopClothesTopCatalog>();
            CabinetKit.Set(items, "clothingPieces", new[] { new ShopClothingItem { clothingPrefabReference = piece, itemPrice = price } });
            var catalog = ScriptableObject.CreateInstance<ShopClothesCatalog>();
            CabinetKit.Set(catalog, bHat ? "hatCatalog" : "topCatalog", items);

            GameObject prefab = SessionKit.NetworkPrefab("Game/Prefabs/Shops/ClothesShop.prefab", typeof(ClothesShop));
            CabinetKit.Set(prefab.GetComponent<ClothesShop>(), "catalog", catalog);
            GameObject room = CabinetKit.Child(prefab, "ChangingRoom", Vector3.zero);
            room.AddComponent<ClothesShopChangingRoom>();
            CabinetKit.Set(CabinetKit.Get<object>(room.GetComponent<ActionEnterExitInteract>(), "seatAllocation"), "playerSeats", new[] { CabinetKit.Child(room, "Seat", Vector3.zero).AddComponent<PlayerSeat>() });
            ClothesShop shop = IslandJobKit.Place<ClothesShop>(prefab, new Vector3(0f, 0f, 10f));
            CabinetSeat.Enter(shop.transform.Find("ChangingRoom").gameObject, player);
            ClothingAssetReference reference = ClothingManager.Instance.GetClothingReference(piece);
            shop.TryOn(player, reference);
            CharacterCustomize customize = player.GetPlayerCharacter().GetPlayerCharacterCustomize();
            Assert.True(NetTest.Pump(() => (bHat ? customize.GetClothingHat() : customize.GetClothingTop())?.GetGuid() == reference.clothingGuid), "not tried on: " + string.Join(" | ", NetTest.Errors));
            return (shop, piece);
        }
    }
}
