/*
 * xUnit tests covering gold and medal product purchases, the unlocks each product grants, the shop
 * lineup and its new marks, headgear equip rules, ad-watch slots and campaign times. Most tests
 * build a fresh game with Game.Create, act on its models, and then assert against the game
 * returned by Game.Reload, so the later checks cover stored state rather than in-memory changes.
 * Prices and grants are never read here; they are inferred from balances that must end at exactly
 * zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BrateVo.DotRike.Game.Tests
{
    public class ShopTests
    {
        /// <summary>
        /// Returns ids in enumeration order, so Assert.Equal on the result checks both order and
        /// content.
        /// </summary>
        static int[] Ids(IEnumerable<ShopMaster> s) => s.Select(x => x.Id).ToArray();
        static ProductMaster P(GameModel g, int id) => g.Masters.GetProduct(id);
        /// <summary>
        /// Casts directly, so a shop id whose master is not ShopMasterGold throws
        /// InvalidCastException.
        /// </summary>
        static ShopMasterGold Gold(GameModel g, int id) => (ShopMasterGold)g.Masters.GetShop(id);

        [Fact]
        public void PurchaseIsRefusedWhenShortAndChargesAnEqualBalance()
        {
            var game = Game.Create();
            var p = game.ProductModel;
            // 299 gold is refused for product 2, and the single gold added next makes 300, which
            // is accepted and leaves the 0 gold checked after reload.
            game.ItemModel.AddGold(299);
            Assert.False(p.PurchaseWithGold(P(game, 2)));
            // A refused purchase must not grant dungeon 3; it is expected only after reload.
            Assert.False(game.DungeonModel.IsUnlocked(3));
            game.ItemModel.AddGold(1);
            Assert.True(p.PurchaseWithGold(P(game, 2)));
            game.ItemModel.AddMedal(2);
            // With 2 medals, these three refused purchases must spend nothing, because the medal
            // balance is still 2 after reload.
            Assert.False(p.PurchaseWithMedal(P(game, 9)));
            Assert.False(p.PurchaseWithGold(P(game, 8)));
            Assert.False(p.PurchaseWithMedal(P(game, 1)));
            p.Purchase(1);

            game = Game.Reload(game);
            Assert.Equal((0, 2), (game.ItemModel.Gold.Item, game.ItemModel.Medal.Item));
            Assert.True(game.DungeonModel.IsUnlocked(3));
            Assert.True(game.CharacterModel.IsUnlocked(2));
            // None of these purchases records a shop id.
            Assert.Empty(game.Repository.PurchasedShopMasterIds.Items);
        }

        [Fact]
        public void EachProductGrantsItsLink()
        {
            var game = Game.Create();
            var p = game.ProductModel;
            // 2900 gold and 4 medals must be spent exactly by the seven purchases, because both
            // balances are 0 after reload.
            game.ItemModel.AddGold(2900);
            game.ItemModel.AddMedal(4);
            foreach (var id in new[] { 3, 4, 5 }) Assert.True(p.PurchaseWithGold(P(game, id)));
            // The boost item is not granted by products 3, 4 or 5.
            Assert.False(game.HomeModel.IsPurchasedBoostItem);
            foreach (var id in new[] { 6, 7 }) Assert.True(p.PurchaseWithGold(P(game, id)));
            foreach (var id in new[] { 8, 9 }) Assert.True(p.PurchaseWithMedal(P(game, id)));

            game = Game.Reload(game);
            Assert.Equal((0, 0), (game.ItemModel.Gold.Item, game.ItemModel.Medal.Item));
            Assert.True(game.ExpeditionModel.IsUnlocked(2));
            Assert.Equal(10, game.Repository.StorehouseCapacity.Item);
            Assert.True(game.DungeonModel.IsDungeonSalvation);
            Assert.True(game.HomeModel.IsPurchasedBoostItem);
            Assert.True(game.HomeModel.HideAdBanner.Item);
            Assert.Equal(3, game.ExpeditionModel.PurchasedExpeditionTicket);
            // Of the seven products, only 3 is recorded in PurchasedShopMasterIds.
            Assert.Equal(new[] { 3 }, game.Repository.PurchasedShopMasterIds.Items.Select(x => x.Value));
        }

        [Fact]
        public void SellingItemsFollowUnlockAndOnceRulesAndBuyingFillsTheBaggage()
        {
            var game = Game.Create();
            var shop = game.ShopModel;
            // A new game lists every shop except 2.
            Assert.Equal(new[] { 1, 3, 4, 5, 6, 7, 8 }, Ids(shop.SellingItems));
            game.ItemModel.AddGold(590);
            // Adding this dungeon result makes shop 2 appear in the lineup.
            game.DungeonModel.AddAdventureResult(DungeonResultType.Result, Game.Result(game, 2));
            Assert.Contains(2, Ids(shop.SellingItems));
            Assert.True(shop.BuyItem(Gold(game, 2)));
            Assert.True(shop.BuyItem(Gold(game, 1)));
            // Shop 1 sells only once, so the second buy is refused.
            Assert.False(shop.BuyItem(Gold(game, 1)));

            game = Game.Reload(game);
            // After reload shop 2 is gone again, and the 590 gold has been spent exactly.
            Assert.Equal(new[] { 1, 3, 4, 5, 6, 7, 8 }, Ids(game.ShopModel.SellingItems));
            Assert.Equal(new[] { (1, 3), (3, 15) }, game.ShopModel.BaggageItems.Items.Select(x => (x.ItemMasterId, x.Value)).OrderBy(x => x));
            Assert.Equal(0, game.ItemModel.Gold.Item);
        }

        [Fact]
        public void ShopsMissingFromTheStoredLineupAreNew()
        {
            var game = Game.Create();
            Assert.DoesNotContain(game.ShopModel.SellingItems, x => x.IsNew);
            // The stored lineup is taken before shop 2 appears, so after reload shop 2 is the only
            // shop missing from it and the only one marked new.
            game.ShopModel.UpdateLineup();
            game.DungeonModel.AddAdventureResult(DungeonResultType.Result, Game.Result(game, 2));

            game = Game.Reload(game);
            Assert.Equal(new[] { 2 }, Ids(game.ShopModel.SellingItems.Where(x => x.IsNew)));
            // Storing the current lineup again clears the mark for the next reload.
            game.ShopModel.UpdateLineup();
            Assert.DoesNotContain(Game.Reload(game).ShopModel.SellingItems, x => x.IsNew);
        }

        [Fact]
        public void OwnedHeadgearClosesItsShopsAndTheChargeShopReportsPurchases()
        {
            var packGame = Game.Create();
            packGame.ProductModel.Purchase(11);
            // Product 11 alone removes shops 3, 4 and 8 from the lineup.
            Assert.Equal(new[] { 1, 5, 6, 7 }, Ids(Game.Reload(packGame).ShopModel.SellingItems));

            var game = Game.Create();
            var shop = game.ShopModel;
            // On a new game, shop 3 can be equipped, but shops 4 and 1 cannot.
            Assert.True(shop.CanEquipShopItem(game.Masters.GetShop(3)));
            Assert.False(shop.CanEquipShopItem(game.Masters.GetShop(4)));
            Assert.False(shop.CanEquipShopItem(game.Masters.GetShop(1)));
            game.ItemModel.AddGold(100);
            game.ItemModel.AddMedal(6);
            // 100 gold buys shop 1, and 6 medals fund products 9 and 10.
            shop.BuyItem(Gold(game, 1));
            game.ProductModel.PurchaseWithMedal(P(game, 9));
            game.ProductModel.PurchaseWithMedal(P(game, 10));
            var pack = (ChargeShopProductHeadgearPack)((ShopMasterCharge)game.Masters.GetShop(8)).Product;
            // Charge shop 8's headgear pack reports 6 duplicates, with rewards for items 5 and 6.
            Assert.Equal(6, shop.GetDuplicateHeadgears(pack, out var rewards));
            Assert.Equal(new[] { 5, 6 }, rewards.Select(x => x.ItemMasterId).OrderBy(x => x));
            Assert.Equal(new[] { 5, 6, 7, 8 }, Ids(shop.GetChargeShopSellingItems()));
            Assert.DoesNotContain(shop.GetChargeShopSellingItems(), x => x.IsPurchased);

            // After gift 2 and products 1, 5 and 7, every charge shop item reads as purchased
            // after reload, and shop 4 becomes equippable.
            game.HomeModel.OpenOneTimeGift(2);
            foreach (var id in new[] { 1, 5, 7 }) game.ProductModel.Purchase(id);
            game = Game.Reload(game);
            Assert.All(game.ShopModel.GetChargeShopSellingItems(), x => Assert.True(x.IsPurchased));
            Assert.True(game.ShopModel.CanEquipShopItem(game.Masters.GetShop(4)));
        }
    }

    public partial class GiftAndAdNtpTests
    {
        [Fact]
        public void WatchedAdGivesAMedalAndMarksASlotUntilCleared()
        {
            var game = Game.Create();
            // A new game has three unwatched slots.
            Assert.Equal(new[] { false, false, false }, game.ShopModel.GetAdViewers());
            // Watching slot 0 adds one medal, and the slot is still marked after reload.
            game.ShopModel.WatchedAd(0);
            Assert.Equal(1, game.ItemModel.Medal.Item);

            game = Game.Reload(game);
            Assert.Equal(new[] { true, false, false }, game.ShopModel.GetAdViewers());
            game.ShopModel.WatchedAd(1);
            game = Game.Reload(game);
            Assert.Equal(2, game.ItemModel.Medal.Item);
            Assert.Equal(new[] { true, true, false }, game.ShopModel.GetAdViewers());
            // Clearing resets every slot, both now and after reload.
            game.ShopModel.ClearWatchedAd();
            Assert.Equal(new[] { false, false, false }, game.ShopModel.GetAdViewers());
            Assert.Equal(new[] { false, false, false }, Game.Reload(game).ShopModel.GetAdViewers());

            // Outside every window there are no slots and no next time; a window whose end hour
            // starts no other window has no next time either.
            var hour = DateTimeOffset.UtcNow.Hour;
            var zones = game.Masters.ShopSettingMaster;
            // Changing TimeZones on the master object is seen by the ShopModel calls that follow
            // without a reload; this window opens two hours after the current UTC hour, so now
            // lies outside it.
            zones.TimeZones = new[] { new CampaignTimeZone { StartHour = (hour + 2) % 24, EndHour = (hour + 3) % 24 } };
            Assert.Empty(game.ShopModel.GetAdViewers());
            Assert.False(game.ShopModel.TryGetNextCampaignTime(out _));
            // This window runs from the previous hour to two hours ahead, so the current hour lies
            // inside it.
            zones.TimeZones = new[] { new CampaignTimeZone { StartHour = (hour + 23) % 24, EndHour = (hour + 2) % 24 } };
            Assert.False(game.ShopModel.TryGetNextCampaignTime(out _));
        }

        [Fact]
        public void NextCampaignTimeIsTheStartOfTheNextZone()
        {
            Assert.True(Game.Create().ShopModel.TryGetNextCampaignTime(out var next));
            var wait = next - DateTimeOffset.UtcNow;
            // With the default zones, the next start falls on an hour that is a multiple of 6, at
            // minute 0; for example, at 13:20 UTC the next start is 18:00, a wait of 4h40m.
            Assert.Equal((0, 0), (next.Hour % 6, next.Minute));
            // The 2-second lower bound allows for a start that is reached while the test is
            // running.
            Assert.InRange(wait, TimeSpan.FromSeconds(-2), TimeSpan.FromHours(6));
        }
    }
}
