/*
 * Checks the home model: one-time and daily gifts, review requests, the trophy, boost flags,
 * option menu entries, drama picks and item guides. Most cases act on a new GameModel and confirm
 * saved effects on a reloaded one. The daily gift test sits in the Ntp collection, and its
 * TryGetDailyGift call hands back the current date.
 */
using System;
using System.Linq;
using Xunit;

namespace BrateVo.DotRike.Game.Tests
{
    public class HomeTests
    {
        /// <summary>
        /// Records a completed run of the dungeon at floor 1 through the normal Result path.
        /// </summary>
        static void Clear(GameModel g, int dungeonId) => g.DungeonModel.AddAdventureResult(DungeonResultType.Result, Game.Result(g, dungeonId));

        [Fact]
        public void OneTimeGiftOpensOnceIntoStorehouseAndGallery()
        {
            var game = Game.Create();
            // Both one-time gifts start unopened.
            Assert.Equal(new[] { 1, 2 }, game.HomeModel.OneTimeGifts.Select(x => x.Id));
            game.HomeModel.OpenOneTimeGift(1);
            // A second open of gift 1 and an open of unknown id 999 change nothing.
            game.HomeModel.OpenOneTimeGift(1);
            game.HomeModel.OpenOneTimeGift(999);

            game = Game.Reload(game);
            Assert.Equal(new[] { 2 }, game.HomeModel.OneTimeGifts.Select(x => x.Id));
            // Pairs are item id and stored count, sorted so the check does not depend on storage
            // order.
            Assert.Equal(new[] { (1, 3), (3, 12) }, game.Repository.StorehouseItems.Items.Select(x => (x.ItemMasterId, x.Value)).OrderBy(x => x));
            // Gift 1 also marks item entries 4 and 8 as acquired in the gallery.
            Assert.Equal(new[] { 4, 8 }, game.GalleryModel.GalleryAchievements.Items.OfType<GalleryAchievementItem>().Where(x => x.IsAcquired).Select(x => x.GalleryMasterId).OrderBy(x => x));

            // The debug reset makes both gifts unopened again, as the reload confirms.
            game.HomeModel.DebugUnopenedAllGifts();
            Assert.Equal(new[] { 1, 2 }, Game.Reload(game).HomeModel.OneTimeGifts.Select(x => x.Id));
        }

        [Fact]
        public void ReviewRequestShowsOnlyOnFirstClearOfAReviewDungeonUntilReviewed()
        {
            var game = Game.Create();
            var forest = game.Masters.GetDungeon(2);
            // Dungeon 2 asks for a review only after it has been cleared.
            Assert.False(game.HomeModel.IsShowReviewRequest(forest));
            Clear(game, 2);
            Clear(game, 5);
            // Clearing dungeon 5 after the first clear of dungeon 2 does not hide the request.
            Assert.True(game.HomeModel.IsShowReviewRequest(forest));
            // Dungeon 5 does not ask for a review here.
            Assert.False(game.HomeModel.IsShowReviewRequest(game.Masters.GetDungeon(5)));
            Clear(game, 2);
            // A second clear of dungeon 2 hides the request again.
            Assert.False(game.HomeModel.IsShowReviewRequest(forest));

            var other = Game.Create();
            Clear(other, 2);
            // Once SetReviewed is saved, the request stays hidden even after a first clear.
            other.HomeModel.SetReviewed();
            Assert.False(Game.Reload(other).HomeModel.IsShowReviewRequest(forest));
        }

        [Fact]
        public void TrophyNeedsAClearOfATrophyDungeonAndIsTakenOnce()
        {
            var game = Game.Create();
            Clear(game, 5);
            // A clear of dungeon 5 does not qualify for the trophy, while a clear of dungeon 2
            // does.
            Assert.False(game.HomeModel.CanAcquireTrophy());
            Clear(game, 2);
            Assert.True(game.HomeModel.CanAcquireTrophy());
            game.HomeModel.SetAcquireTrophy();
            game = Game.Reload(game);
            // After it has been taken, the trophy is not offered again in the reloaded model.
            Assert.False(game.HomeModel.CanAcquireTrophy());
            game.HomeModel.DebugResetIsAcquiredTrophy();
            Assert.True(Game.Reload(game).HomeModel.CanAcquireTrophy());
        }

        [Fact]
        public void BoostAndPurchaseFlagsAreSavedAndReset()
        {
            var game = Game.Create();
            game.HomeModel.SetBoost(true);
            game.HomeModel.PurchasedBoostItem();
            game = Game.Reload(game);
            // Both flags survive the reload.
            Assert.True(game.HomeModel.IsBoosting.Item);
            Assert.True(game.HomeModel.IsPurchasedBoostItem);
            game.HomeModel.DebugNotPurchasedBoostItem();
            Assert.False(Game.Reload(game).HomeModel.IsPurchasedBoostItem);
        }

        [Fact]
        public void OptionMenuHidesBoughtAdRemovalUnreadStoryAndAdOverall()
        {
            var game = Game.Create();
            // A fresh save offers ad removal and credits, with no story entries since nothing has
            // been read.
            Assert.Equal(new[] { OptionMenuType.HideAdBanner, OptionMenuType.Credit }, game.HomeModel.GetOptionMenuItems().Select(x => x.Discriminator));
            game.HomeModel.UnlockHideAdBanner();
            game.DungeonModel.SetOpeningRead();
            game.DungeonModel.SetEndingRead();
            game = Game.Reload(game);
            // After the purchase and both reads, ad removal is gone and the opening and ending
            // entries appear ahead of credits.
            Assert.Equal(new[] { OptionMenuType.OpeningRead, OptionMenuType.EndingRead, OptionMenuType.Credit }, game.HomeModel.GetOptionMenuItems().Select(x => x.Discriminator));
            game.HomeModel.DebugLockHideAdBanner();
            // Locking ad removal again brings its entry back.
            Assert.Contains(OptionMenuType.HideAdBanner, Game.Reload(game).HomeModel.GetOptionMenuItems().Select(x => x.Discriminator));
        }

        [Fact]
        public void DramaPicksHandOutEachIdOncePerRound()
        {
            var home = Game.Create().HomeModel;
            foreach (var (next, ids) in new (Func<int?>, int[])[] { (home.NextHintDramaId, new[] { 1, 2, 3 }), (home.NextGiftFromFairyDramaId, new[] { 4, 5, 6 }), (home.NextRancherDramaId, new[] { 7, 8, 9 }) })
            {
                for (var round = 0; round < 3; round++)
                {
                    // Three draws per round, sorted, must give each id once. Repeating for three
                    // rounds shows a round starts over after all ids are handed out.
                    Assert.Equal(ids, new[] { next(), next(), next() }.Select(x => x.Value).OrderBy(x => x));
                }
            }
        }

        [Fact]
        public void ItemGuidesMatchCategoryFirstThenIdSkippingInvalidAndConditionless()
        {
            var game = Game.Create();
            Assert.Equal(2, game.ItemGuide.GetItemGuideMaster(2).Id);
            // Order matters: item 1 gets guide 3 before guide 2.
            Assert.Equal(new[] { 3, 2 }, game.ItemGuide.MatchAll(game.Masters.GetItem(1)).Select(x => x.Id));
            Assert.Equal(new[] { 1 }, game.ItemGuide.MatchAll(game.Masters.GetItem(3)).Select(x => x.Id));
            // Item 8 matches no guide at all.
            Assert.Empty(game.ItemGuide.MatchAll(game.Masters.GetItem(8)));
        }
    }

    [Collection("Ntp")]
    public partial class GiftAndAdNtpTests
    {
        [Fact]
        public void DailyGiftOpensOncePerDayUntilDebugReset()
        {
            var game = Game.Create();
            // The daily gift on offer is gift 3, and now is the date handed back for opening it.
            Assert.True(game.HomeModel.TryGetDailyGift(out var gift, out var now));
            Assert.Equal(3, gift.Id);
            game.HomeModel.OpenDailyGift(now);

            game = Game.Reload(game);
            // After opening, no daily gift is offered in the reloaded model.
            Assert.False(game.HomeModel.TryGetDailyGift(out _, out _));
            Assert.Equal(new[] { 1 }, game.Repository.StorehouseItems.Items.Select(x => x.ItemMasterId));
            game.HomeModel.DebugUnopenedAllGifts();
            Assert.True(Game.Reload(game).HomeModel.TryGetDailyGift(out _, out _));
        }
    }
}
