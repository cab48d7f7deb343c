/*
 * A clothes shop sells one piece from the registered clothing list. In the first test a cap costs
 * more than the player has: the sale is refused with a prompt, then goes through once money is
 * paid. In the second test a free jetpack is worn and fires for as long as its fuel lasts. TryOn
 * builds a one-item hat or top catalog into the shop prefab, places the shop and seats the player
 * in its changing room. It then waits for the shop screen and clicks the piece's icon until the
 * character wears it; both tests start from there.
 */
using System;
using System.Collections.Generic;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using Game.Tests.Sandbox;
using Game.Tests.Start;
using Rewired;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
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
                (UIPlayerBasedShopClothesCanvas screen, AssetReference cap) = TryOn(player, "Cap", 50);
                // The price text carries a dollar sign before the number.
                Assert.Equal("$50", CabinetKit.Get<TMPro.TextMeshProUGUI>(screen, "clothesPriceText").text);

                // With no money the purchase is refused with the not-enough-money prompt, which OK closes.
                Button buy = CabinetKit.Get<Button>(screen, "applyButton");
                MenuPlayer.Press(buy);
                UIPlayerBasedPromptBasicPrompt prompt = player.GetPlayerBasedUI().GetComponentInChildren<UIPlayerBasedPromptBasicPrompt>(true);
                Assert.True(prompt.IsShowing());
                Assert.Equal("Not enough money", CabinetKit.Get<TMPro.TextMeshProUGUI>(prompt, "titleText").text);
                // The prompt's first button is its OK button.
                MenuPlayer.Press(CabinetKit.Get<List<GameObject>>(prompt, "buttons")[0].GetComponent<Button>());
                // A few frames pass so that any effect of the refused purchase would show before
                // the checks.
                NetTest.PumpFrames(10);
                Assert.False(player.GetPlayerControllerUnlocker().IsClothingUnlocked(cap));
                Assert.Equal(0, player.GetPlayerControllerEmployment().GetLocalMoney());

                // Once paid, the cap is bought for its price and the screen closes.
                UnitySingleton<RewardManager>.Instance.ServerReward(player, RewardType.Money, 80);
                MenuPlayer.Press(buy);
                Assert.True(NetTest.Pump(() => player.GetPlayerControllerUnlocker().IsClothingUnlocked(cap)), "not bought: " + string.Join(" | ", NetTest.Errors));
                Assert.Equal(30, player.GetPlayerControllerEmployment().GetLocalMoney());
                // Unity's bool conversion turns false once the screen has been destroyed.
                Assert.True(NetTest.Pump(() => !screen), "the screen stays");
                Assert.True(NetTest.Errors.Count == 0, string.Join(" | ", NetTest.Errors));
            }
        }

        [Fact]
        public void AJetpackWornFiresUntilItsFuelRunsOut()
        {
            using (SandboxRig rig = IslandJobKit.Session())
            {
                PlayerController player = rig.HostPlayer;
                PlayerCharacter character = IslandJobKit.SpawnCharacter(rig, player);
                // At price 0 the purchase needs no money. Item1 is the shop screen returned by
                // TryOn.
                MenuPlayer.Press(CabinetKit.Get<Button>(TryOn(player, "Jetpack", 0).Item1, "applyButton"));
                // Applying takes the player out of the changing room's action.
                Assert.True(NetTest.Pump(() => !player.GetPlayerControllerInteractor().HasEnteredAction()), "still in the changing room");
                // A few frames pass so the worn top and its ClothingJetpack exist before they are
                // looked up.
                NetTest.PumpFrames(10);
                ClothingJetpack worn = character.GetPlayerCharacterCustomize().GetClothingTop().GetComponent<ClothingJetpack>();

                // The player holds jump: the jetpack fires, and stops once its 3.5 s of fuel are spent.
                Player input = player.GetPlayerControllerInputManager().GetRewiredPlayer();
                // Jump stays held through the whole firing, until the fuel is spent.
                input.SetButtonStandIn("Jump", true);
                // Custom bit 0 is the jetpack's firing state as the test reads it.
                Assert.True(NetTest.Pump(() => worn.GetCustomBit(0)), "the jetpack did not fire");
                float firedAt = Time.time;
                // The long timeout leaves room for the 3.5 s burn.
                Assert.True(NetTest.Pump(() => !worn.GetCustomBit(0), 20000), "the jetpack never ran out");
                // A range of 3.4 to 3.7 s allows for the frame steps around 3.5 s of fuel.
                Assert.InRange(Time.time - firedAt, 3.4f, 3.7f);
                Assert.True(NetTest.Errors.Count == 0, string.Join(" | ", NetTest.Errors));
            }
        }

        /// <summary>
        /// The player enters the changing room of a clothes shop selling one of the start's clothes
        /// at a price, and tries the piece on by clicking its icon on the shop's screen.
        /// </summary>
        private static (UIPlayerBasedShopClothesCanvas, AssetReference) TryOn(PlayerController player, string clothing, int price)
        {
            // Each entry's prefab is looked up by its reference's GUID and compared by name. No
            // match leaves piece null, and the next line then throws on piece.AssetGUID.
            AssetReference piece = Array.Find(CabinetKit.Get<ClothingAssetReference[]>(SessionKit.Registered<AllClothingAssetReferences>("Game/ScriptableObject/Data/AllClothingAssetReferences.asset"), "clothings"),
                x => SessionKit.Registered<GameObject>(CabinetKit.Get<AssetReference>(x.clothingPrefab, "reference").AssetGUID).name == clothing) is ClothingAssetReference found
                ? CabinetKit.Get<AssetReference>(found.clothingPrefab, "reference") : null;
            // A prefab with a ClothingHat goes into a hat catalog; anything else goes into a top
            // catalog.
            bool bHat = SessionKit.Registered<GameObject>(piece.AssetGUID).GetComponent<ClothingHat>();
            ShopClothesTypeCatalog items = bHat ? ScriptableObject.CreateInstance<ShopClothesHatCatalog>() : ScriptableObject.CreateInstance<ShopClothesTopCatalog>();
            CabinetKit.Set(items, "clothingPieces", new[] { new ShopClothingItem { clothingPrefabReference = piece, itemPrice = price } });
            var catalog = ScriptableObject.CreateInstance<ShopClothesCatalog>();
            CabinetKit.Set(catalog, bHat ? "hatCatalog" : "topCatalog", items);

            GameObject prefab = SessionKit.NetworkPrefab("Game/Prefabs/Shops/ClothesShop.prefab", typeof(ClothesShop));
            CabinetKit.Set(prefab.GetComponent<ClothesShop>(), "catalog", catalog);
            // The shop opens the clothes shop canvas registered by Program.
            CabinetKit.Set(prefab.GetComponent<ClothesShop>(), "clothingUIPrefab", new AssetReference(Program.ClothesShopCanvasId));
            GameObject room = CabinetKit.Child(prefab, "ChangingRoom", Vector3.zero);
            room.AddComponent<ClothesShopChangingRoom>();
            // The room's enter/exit action gets exactly one seat, enough for the one player who
            // enters.
            CabinetKit.Set(CabinetKit.Get<object>(room.GetComponent<ActionEnterExitInteract>(), "seatAllocation"), "playerSeats", new[] { CabinetKit.Child(room, "Seat", Vector3.zero).AddComponent<PlayerSeat>() });
            ClothesShop shop = IslandJobKit.Place<ClothesShop>(prefab, new Vector3(0f, 0f, 10f));
            CabinetSeat.Enter(shop.transform.Find("ChangingRoom").gameObject, player);
            UIPlayerBasedShopClothesCanvas screen = null;
            // The screen is captured inside the lambda so it can be used after the pump returns.
            Assert.True(NetTest.Pump(() => (screen = player.GetPlayerBasedUI().GetComponentInChildren<UIPlayerBasedShopClothesCanvas>()) && screen.IsShowing()), "no screen: " + string.Join(" | ", NetTest.Errors));
            // The icons of a top are listed only after the screen's Tops button is pressed.
            if (!bHat)
            {
                MenuPlayer.Press(screen.transform.Find("Tops").GetComponent<Button>());
            }
            ClothingAssetReference reference = ClothingManager.Instance.GetClothingReference(piece);
            UIClothingIcon icon = null;
            // The icon wanted is the one whose clothing reference is the same object that
            // ClothingManager returns for the piece.
            Assert.True(NetTest.Pump(() => icon = Array.Find(screen.GetComponentsInChildren<UIClothingIcon>(), x => CabinetKit.Get<ClothingAssetReference>(x, "clothingPiecePrefab") == reference)), "no icon");
            // The icons' buttons take clicks from their first frame on.
            NetTest.PumpFrames(2);
            MenuPlayer.Press(CabinetKit.Get<Button>(icon, "button"));
            CharacterCustomize customize = player.GetPlayerCharacter().GetPlayerCharacterCustomize();
            // The piece counts as tried on when the worn hat's or top's GUID equals the
            // reference's; ?. covers the frames where nothing is worn yet.
            Assert.True(NetTest.Pump(() => (bHat ? customize.GetClothingHat() : customize.GetClothingTop())?.GetGuid() == reference.clothingGuid), "not tried on: " + string.Join(" | ", NetTest.Errors));
            // The piece is returned so the caller can check whether it has been unlocked.
            return (screen, piece);
        }
    }
}
