/*
 * Checks the gallery model: how enemy and item achievements merge into gallery entries, how
 * collection and tame counts are weighed, how favourites and gallery rewards are kept, and what
 * the debug helpers do. Each test builds a model with Game.Create and checks saved results through
 * Game.Reload.
 */
using System.Collections.Generic;
using System.Linq;
using BrateVo.DotRike.Game.Children;
using Xunit;

namespace BrateVo.DotRike.Game.Tests
{
    public class GalleryTests
    {
        /// <summary>
        /// Looks up the entry by gallery id and casts it to GalleryAchievementItem, so it suits
        /// only ids of item entries.
        /// </summary>
        static bool Acquired(GameModel game, int galleryId) => ((GalleryAchievementItem)game.GalleryModel.GalleryAchievements.GetItemByAliased(galleryId)).IsAcquired;

        [Fact]
        public void EnemyAchievementsOfOneEntryMergeSummingCountsAndKeepingTheTame()
        {
            var game = Game.Create();
            var m = game.GalleryModel;
            // Enemies 1 and 3 both map to gallery entry 1, so the second achievement merges into
            // the first.
            m.AddGalleryAchievements(new[] { m.CreateGalleryAchievementEnemy(1, killedCount: 2, crystalDroppedCount: 1, isTamed: true) });
            m.AddGalleryAchievements(new[] { m.CreateGalleryAchievementEnemy(3, killedCount: 1) });
            var a = (GalleryAchievementEnemy)Game.Reload(game).GalleryModel.GalleryAchievements.GetItemByAliased(1);
            // After the merge, kills are 2+1 = 3 and the crystal count stays 1. The tame flag set
            // by the first achievement is kept, although the second left it unset.
            Assert.Equal((3, 1, (bool?)true), (a.KilledCount, a.CrystalDroppedCount, a.IsTamed));
            // An enemy id with no gallery entry yields null.
            Assert.Null(m.CreateGalleryAchievementEnemy(99));
        }

        [Fact]
        public void CountsWeighCrystalEnemiesTwiceAndBossesAreNeverListedTamed()
        {
            var m = Game.Create().GalleryModel;
            // A fresh save has 14 countable points in total, and two enemies can be tamed.
            Assert.Equal((14, 2), (m.GetGalleryTotalCount(), m.GetCanTameCount()));
            m.AddGalleryAchievements(new GalleryAchievement[] {
                m.CreateGalleryAchievementEnemy(3, killedCount: 1, crystalDroppedCount: 1, isTamed: true),
                m.CreateGalleryAchievementEnemy(4, killedCount: 1, isTamed: true),
                m.CreateGalleryAchievementEnemy(2, killedCount: 1),
                m.CreateGalleryAchievementItem(1, true) });
            // The expected 5 is two for entry 1 (a kill plus a crystal drop) and one each for
            // enemies 4 and 2 and item 1. Only one of the two tamed enemies adds to the tamed
            // count.
            Assert.Equal((5, 1), (m.GetGalleryCurrentCount(), m.GetTamedCount()));
            // Only entry 1 is listed among tamed beasts, and no dragon is listed.
            Assert.Equal(new[] { 1 }, m.GetTameEnemies(EnemyType.Beast).Select(x => x.Id));
            Assert.Empty(m.GetTameEnemies(EnemyType.Dragon));
            Assert.True(m.IsTamedEnemy(1) && m.IsTamedEnemy(4) && !m.IsTamedEnemy(2));
            // Enemy 3 resolves to gallery master 1, which the merge test relies on.
            Assert.Equal(1, m.FindGalleryMasterEnemy(3).Id);
            Assert.Null(m.FindGalleryMasterEnemy(99));
        }

        [Fact]
        public void NewTamesJoinTheSavedFavouritesAndUpdateReplacesThem()
        {
            var game = Game.Create();
            var m = game.GalleryModel;
            m.AddGalleryAchievements(new[] { m.CreateGalleryAchievementEnemy(1, isTamed: true) });
            m.AddGalleryAchievements(new[] { m.CreateGalleryAchievementEnemy(2, isTamed: true) });
            // Each newly tamed enemy is appended to the saved favourites in taming order.
            Assert.Equal(new[] { 1, 2 }, Game.Reload(game).GalleryModel.FavoriteMonsters);
            // Updating replaces the whole list instead of adding to it.
            m.UpdateFavoriteMonsters(new[] { 3 });
            Assert.Equal(new[] { 3 }, Game.Reload(game).GalleryModel.FavoriteMonsters);
        }

        [Fact]
        public void ASeenItemBecomesAcquiredAndStaysAcquired()
        {
            var game = Game.Create();
            var m = game.GalleryModel;
            // Item 2 feeds gallery entry 5. A later false flag does not take back the acquired
            // state.
            foreach (var acquired in new[] { false, true, false })
                m.AddGalleryAchievements(new[] { m.CreateGalleryAchievementItem(2, acquired) });
            Assert.True(Acquired(Game.Reload(game), 5));
        }

        [Fact]
        public void ItemAchievementsAreCreatedWithTheGivenAcquiredFlag()
        {
            var m = Game.Create().GalleryModel;
            // Unknown id 99 is dropped, so only item 1 yields an achievement, with IsAcquired
            // false as given.
            var made = m.CreateGalleryAchievementItems(new[] { 1, 99 }, false);
            Assert.Equal(new[] { false }, made.Cast<GalleryAchievementItem>().Select(x => x.IsAcquired));
        }

        [Fact]
        public void GalleryRewardsFollowTheCountsAndOpenOnceWithTitlesOnlyRecordedAcquired()
        {
            var game = Game.Create();
            var m = game.GalleryModel;
            // No rewards are due before anything is collected.
            Assert.Empty(m.GetGalleryRewards());
            m.AddGalleryAchievements(new GalleryAchievement[] { m.CreateGalleryAchievementItem(1, false), m.CreateGalleryAchievementEnemy(1, crystalDroppedCount: 1, isTamed: true) });
            // A seen item and a tamed enemy with a crystal drop make gifts 8, 9 and 10 due.
            Assert.Equal(new[] { 8, 9, 10 }, m.GetGalleryRewards().Select(x => x.GiftMasterId));
            m.OpenGalleryReward(8);
            // Opening the same gift again does nothing: the reload shows one storehouse item and
            // gift 8 gone from the list.
            m.OpenGalleryReward(8);
            var g = Game.Reload(game);
            Assert.Equal(new[] { 9, 10 }, g.GalleryModel.GetGalleryRewards().Select(x => x.GiftMasterId));
            Assert.Equal(new[] { 1 }, g.Repository.StorehouseItems.Items.Select(x => x.ItemMasterId));
            // Gift 8 records 8 in AcquiredItemIds and marks item entry 4 acquired in the gallery.
            Assert.Equal(new[] { 8 }, g.Repository.AcquiredItemIds.Items.Select(x => x.Value));
            Assert.True(Acquired(g, 4));
        }

        [Fact]
        public void DebugMethodsUnlockReleaseAndLockTheWholeGallery()
        {
            var game = Game.Create();
            var m = game.GalleryModel;
            // Unlocking everything with both flags set reaches the full total of 14 and both
            // tameable enemies.
            m.DebugUnlockAllEnemyAchievements(true, true);
            Assert.Equal((14, 2), (m.GetGalleryCurrentCount(), m.GetTamedCount()));
            // Releasing removes every tame but keeps the collection count.
            m.DebugReleaseAllEnemies();
            Assert.Equal((14, 0), (m.GetGalleryCurrentCount(), m.GetTamedCount()));
            // Locking resets the count to zero, and the reload shows that this reset was saved.
            m.DebugLockAllEnemyAchievements();
            Assert.Equal(0, Game.Reload(game).GalleryModel.GetGalleryCurrentCount());
        }

        [Fact]
        public void DungeonPlayTimeAccumulates()
        {
            var game = Game.Create();
            game.GalleryModel.AddTotalDungeonPlayTimeSeconds(30);
            game.GalleryModel.AddTotalDungeonPlayTimeSeconds(15);
            // The two additions sum to 30 + 15 = 45 seconds in the saved repository.
            Assert.Equal(45, Game.Reload(game).Repository.TotalDungeonPlayTimeSeconds.Item);
        }
    }
}
