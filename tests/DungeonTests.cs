/*
 * Exercises DungeonModel on games built by the test helper Game. Results are fed in with Add,
 * which builds one with Game.Result and passes it to AddAdventureResult. Most tests then read the
 * state back from the model that Game.Reload returns. Together the tests pin down unlocking,
 * achievements, gold clamping, seal accumulation, ranking order, replay cleanup, floor and
 * time-attack rewards, checkpoints, rescued items and the debug resets. The dungeon ids and
 * expected numbers depend on the master files the game loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BrateVo.DotRike.DataModels;
using OcCommon.Resource;
using Xunit;
using static BrateVo.DotRike.DungeonAchievementType;
using static BrateVo.DotRike.DungeonResultType;

namespace BrateVo.DotRike.Game.Tests
{
    public class DungeonTests
    {
        /// <summary>
        /// The set callback lets a test change the built result before it is added, and
        /// AddAdventureResult's return value is handed back so tests can assert it.
        /// </summary>
        static bool Add(GameModel g, int d, int floor = 1, int gold = 10, DungeonResultType t = Result, Action<AdventureResult> set = null)
        {
            var r = Game.Result(g, d, floor, gold);
            set?.Invoke(r);
            return g.DungeonModel.AddAdventureResult(t, r);
        }

        /// <summary>
        /// Gives null when the dungeon is not among DungeonItems, which is how a dungeon that is no
        /// longer listed is detected.
        /// </summary>
        static DungeonMaster Listed(GameModel g, int id) => g.DungeonModel.DungeonItems.SingleOrDefault(x => x.Id == id);

        [Fact]
        public void FirstClearUnlocksDungeonsThatAreListedAsNew()
        {
            var g = Game.Create();
            var changed = new List<int>();
            // Records the master id of each unlock notification, in order.
            g.DungeonModel.UnlockedChanged.Subscribe(x => changed.Add(x.Item.MasterId));
            Assert.Equal(6, g.DungeonModel.DungeonItems.Count());
            Assert.False(Listed(g, 3).IsUnlocked);
            Assert.DoesNotContain(g.DungeonModel.DungeonItems, x => x.IsNew);
            Add(g, 2);
            // Clearing dungeon 2 reports 2 itself and then 3 and 4.
            Assert.Equal(new[] { 2, 3, 4 }, changed);
            g = Game.Reload(g);
            // After the reload the newly unlocked dungeons are marked new, while the one just
            // cleared is not.
            Assert.True(Listed(g, 3).IsUnlocked && Listed(g, 3).IsNew && Listed(g, 4).IsNew);
            Assert.False(Listed(g, 2).IsNew);
            Assert.True(Listed(g, 2).Achievement[Common]);
            Add(g, 3);
            // Playing dungeon 3 takes its New mark away.
            Assert.False(Listed(g, 3).IsNew);
        }

        [Fact]
        public void OneTimeDungeonDisappearsAfterItsFirstClearAndIsNotRanked()
        {
            var g = Game.Create();
            // An aborted run leaves dungeon 6 listed.
            Add(g, 6, t: Abort);
            Assert.NotNull(Listed(g, 6));
            // The first clear is expected to return false, in line with this dungeon not being
            // ranked, and it removes the dungeon from the list.
            Assert.False(Add(g, 6));
            Assert.Null(Listed(g, 6));
        }

        [Fact]
        public void AchievementsDependOnDungeonTypeAndSpecialOnesOnUnboostedSkinDives()
        {
            var g = Game.Create();
            var m = g.DungeonModel;
            // The achievement keys differ by dungeon: ids 2, 6, 3 and 4 each expose a different
            // set.
            Assert.Equal(new[] { Common, Specific, Specific2 }, m.GetAchievement(2).Keys);
            Assert.Equal(new[] { Common, Specific }, m.GetAchievement(6).Keys);
            Assert.Equal(new[] { Common, TimeAttackClear }, m.GetAchievement(3).Keys);
            Assert.Equal(new[] { Common }, m.GetAchievement(4).Keys);
            // A boosted skin dive and a skin dive from a checkpoint must not earn Specific; after
            // these two runs only Specific2 is set.
            Add(g, 2, set: r => r.IsSkinDiving = r.IsBoosted = true);
            Add(g, 2, set: r => r.IsSkinDiving = r.IsStartFromCheckpoint = true);
            Assert.False(m.GetAchievement(2)[Specific]);
            Assert.True(m.GetAchievement(2)[Specific2]);
            // A skin dive with neither flag earns Specific.
            Add(g, 2, set: r => r.IsSkinDiving = true);
            Assert.True(m.GetAchievement(2)[Specific]);
        }

        [Fact]
        public void ResultsAddGoldCountPlaysAndAreSaved()
        {
            var g = Game.Create();
            Assert.True(Add(g, 2, 4, 30));
            // Only the first plain Result is expected to return true; the retry and the abort
            // return false.
            Assert.False(Add(g, 2, 2, 20, RetryResult));
            Assert.False(Add(g, 2, 1, 5, Abort, r => r.CharacterMasterId = 3));
            g = Game.Reload(g);
            var m = g.DungeonModel;
            // 50 is 30 + 20: the retry's gold is added, the aborted run's 5 is not.
            Assert.Equal(50, g.ItemModel.Gold.Item);
            // Achieved count 1 counts only the plain result, play count 3 counts all three runs,
            // and floor 4 is the deepest of them.
            Assert.Equal((1, 3, 4), (m.GetAchievedCount(2), m.GetTotalPlayCount(2), m.GetCompletedFloorNumber(2)));
            // The abort is the one failure, and its character id 3 becomes the latest selected
            // one.
            Assert.Equal(1, g.Repository.DungeonRecords.GetItem(2).FailCount);
            Assert.Equal(3, g.Repository.LatestSelectedCharacterId.Item);
        }

        [Fact]
        public void GoldIsClampedAndPuzzlesPayNoneAndAreNotRanked()
        {
            var g = Game.Create();
            Add(g, 2, gold: -100);
            // Starting from 0, adding -100 leaves 0, not a negative balance.
            Assert.Equal(0, g.ItemModel.Gold.Item);
            Add(g, 2, gold: 999999990);
            Assert.True(Add(g, 3, gold: 20));
            // 999999990 + 20 would be 1000000010, which is clamped to 999999999.
            Assert.Equal(999999999, g.ItemModel.Gold.Item);
            Assert.True(Add(g, 4));
            // Dungeon 5 is a puzzle: Add returns false and its -5 leaves gold unchanged; had it
            // been paid, gold would read 999999994.
            Assert.False(Add(g, 5, gold: -5));
            Assert.Equal(999999999, g.ItemModel.Gold.Item);
            // Only dungeons 2, 3 and 4 have a best result, so the puzzle dungeon is not ranked.
            Assert.Equal(new[] { 2, 3, 4 }, g.DungeonModel.BestAdventureResult.Select(x => x.DungeonMasterId).OrderBy(x => x));
        }

        [Fact]
        public void SealsAccumulateFromPlainResultsOnly()
        {
            var g = Game.Create();
            var m = g.DungeonModel;
            var d = g.Masters.GetDungeon(2);
            Assert.Equal((SealType?)0, m.GetSealed(d));
            // Dungeon 2 starts with seal value 0, while dungeon 5 gives null.
            Assert.Null(m.GetSealed(g.Masters.GetDungeon(5)));
            Add(g, 2, set: r => r.Sealed = SealType.AttackOnce);
            Add(g, 2, t: RetryResult, set: r => r.Sealed = (SealType)2);
            Add(g, 2);
            // The retry's seal is ignored, and a result without a seal keeps AttackOnce.
            Assert.Equal(SealType.AttackOnce, m.GetSealed(d));
            Add(g, 2, set: r => r.Sealed = (SealType)2);
            // A second plain result's seal 2 is combined with the stored AttackOnce, and the
            // combined value 3 must survive a reload.
            Assert.Equal((SealType)3, Game.Reload(g).DungeonModel.GetSealed(d));
        }

        [Fact]
        public void RankingKeepsTheBestResultsAndDeletesTheDroppedReplay()
        {
            var g = Game.Create();
            var m = g.DungeonModel;
            // Each tuple is floor, gold and replay prefix, and every run gets a saved replay file
            // before its result is added.
            foreach (var (floor, gold, p) in new[] { (3, 10, "a"), (5, 1, "b"), (3, 20, "c"), (3, 10, "d") })
            {
                m.DungeonReplayStorage.Save(p, new DungeonReplayData { Data = new byte[] { 1 } });
                Add(g, 2, floor, gold, set: r => r.ReplayDataFileNamePrefix = p);
            }
            m = Game.Reload(g).DungeonModel;
            // The order is floor first, then gold: b (floor 5) leads and c beats a on gold. d ties
            // with a but came later, so it is left out of the three entries.
            Assert.Equal(new[] { "b", "c", "a" }, m.RankingStorage.Ranking[2].Select(x => x.ReplayDataFileNamePrefix));
            Assert.Equal("b", m.GetBestAdventureResult(2).ReplayDataFileNamePrefix);
            // Leaving d out of the ranking also deletes its replay, while a's replay remains.
            Assert.Null(m.DungeonReplayStorage.Read("d"));
            Assert.NotNull(m.DungeonReplayStorage.Read("a"));
            m.ClearScoreRankings();
            Assert.Empty(m.BestAdventureResult);
            // Clearing the rankings removes the best results and their replay files.
            Assert.Null(m.DungeonReplayStorage.Read("b"));
        }

        [Fact]
        public void UnlocksAndStoryFlagsAreSavedAndDebugResetsUndoThem()
        {
            var g = Game.Create();
            var m = g.DungeonModel;
            m.UnlockDungeon(3);
            m.UnlockDungeonSalvation();
            m.SetOpeningRead();
            m.SetEndingRead();
            // Dungeon 1 is the tutorial dungeon, so this result marks the tutorial as cleared.
            Add(g, 1);
            m = Game.Reload(g).DungeonModel;
            Assert.True(m.IsUnlocked(3) && m.IsDungeonSalvation && m.IsOpeningRead && m.IsEndingRead && m.IsTutorialCleared);
            // Of dungeons 6 and 2, only 6 plays the ending.
            Assert.True(m.IsPlayEnding(6) && !m.IsPlayEnding(2));
            Assert.Equal((1, 1), (m.FindTutorialDungeonMasterId(), m.TutorialCharacterMasterId));
            m.DebugOpeningRedisplay();
            m.DebugEndingUnread();
            m = Game.Reload(g).DungeonModel;
            // DebugOpeningRedisplay also clears the tutorial flag, and both resets persist across
            // the reload.
            Assert.False(m.IsOpeningRead || m.IsEndingRead || m.IsTutorialCleared);
        }

        [Fact]
        public void DebugUnlockAllDungeonClearsEachToItsLastFloorUnsealed()
        {
            var g = Game.Create();
            // The sealed result checks that the debug unlock sets the seal back to 0.
            Add(g, 4, set: r => r.Sealed = SealType.AttackOnce);
            g.DungeonModel.DebugUnlockAllDungeon();
            var m = Game.Reload(g).DungeonModel;
            Assert.All(g.Masters.Dungeons, d => Assert.True(m.IsUnlocked(d.Id) && m.GetCompletedFloorNumber(d.Id) == d.FloorCount));
            // Dungeon 4 counts the earlier result plus the debug clear, and dungeon 3 only the
            // debug clear.
            Assert.Equal((2, 1), (m.GetAchievedCount(4), m.GetAchievedCount(3)));
            Assert.Equal((SealType?)0, g.Repository.DungeonRecords.GetItem(4).Sealed);
        }

        [Fact]
        public void FloorRewardIsOpenedOnceWithAdventurersAcquiredAndTheRestStored()
        {
            var g = Game.Create();
            var m = g.DungeonModel;
            // With the first two arguments fixed, a last argument of 5 gives reward 4 and a last
            // argument of 10 gives reward 6.
            Assert.Equal(4, m.GetDungeonReward(2, 2, 5).Id);
            Assert.Equal(6, m.GetDungeonReward(2, 2, 10).Id);
            // No reward exists for (1, 2, 4) or (1, 3, 99), while a first argument of 9 throws
            // instead.
            Assert.Null(m.GetDungeonReward(1, 2, 4));
            Assert.Null(m.GetDungeonReward(1, 3, 99));
            Assert.Throws<InvalidOperationException>(() => m.GetDungeonReward(9, 2, 10));
            m.OpenDungeonReward(m.GetDungeonReward(1, 2, 10).Id);
            m.OpenDungeonReward(5);
            // Opening an unknown id such as 999 does not throw.
            m.OpenDungeonReward(999);
            g = Game.Reload(g);
            m = g.DungeonModel;
            // Once opened, the reward is no longer returned after the reload.
            Assert.Null(m.GetDungeonReward(1, 2, 10));
            // Exactly one id was acquired and one storehouse item was stored: item master 3 with
            // value 18.
            Assert.Equal(9, g.Repository.AcquiredItemIds.Items.Single().Value);
            var item = g.Repository.StorehouseItems.Items.Single();
            Assert.Equal((3, 18), (item.ItemMasterId, item.Value));
            m.DebugUnopenedDungeonRewards();
            // After DebugUnopenedDungeonRewards the same query returns reward 5.
            Assert.Equal(5, Game.Reload(g).DungeonModel.GetDungeonReward(1, 2, 10).Id);
        }

        [Fact]
        public void TimeAttackRewardIsPaidOnceUntilTheDebugReset()
        {
            var g = Game.Create();
            var m = g.DungeonModel;
            // An unknown id pays nothing and does not mark the time attack as achieved.
            m.OpenTimeAttackReward(999);
            Assert.False(m.IsAchievedTimeAttack);
            m.OpenTimeAttackReward(7);
            // Opening 7 a second time pays nothing more, so the storehouse holds only items 2 and
            // 3.
            m.OpenTimeAttackReward(7);
            g = Game.Reload(g);
            m = g.DungeonModel;
            Assert.True(m.IsAchievedTimeAttack);
            Assert.Equal(new[] { 2, 3 }, g.Repository.StorehouseItems.Items.Select(x => x.ItemMasterId));
            m.DebugResetAchievedTimeAttack();
            Assert.False(Game.Reload(g).DungeonModel.IsAchievedTimeAttack);
        }

        [Fact]
        public void CheckpointOpensOnceTheFloorBeforeItIsReached()
        {
            var g = Game.Create();
            var m = g.DungeonModel;
            // Before any play the checkpoint is still reported, at floor 5, but it cannot be used
            // yet.
            Assert.False(m.TryStartFromCheckpoint(2, out var cp));
            Assert.Equal(5, cp.FloorNumber);
            Add(g, 2, 3);
            // Reaching floor 3 is not enough; floor 4, the one before the checkpoint, opens it,
            // even in an aborted run.
            Assert.False(m.TryStartFromCheckpoint(2, out cp));
            Add(g, 2, 4, t: Abort);
            Assert.True(m.TryStartFromCheckpoint(2, out cp));
            // Dungeon 3 has no checkpoint, so cp is null.
            Assert.False(m.TryStartFromCheckpoint(3, out cp));
            Assert.Null(cp);
        }

        [Fact]
        public void RescuedItemsGoHomeEquippedUnlessCursedOrNotCarried()
        {
            var g = Game.Create();
            var m = g.DungeonModel;
            // Saves interruption data holding the given items with equipment ids 1, 2 and 9, then
            // runs the rescue.
            bool Rescue(params Item[] items)
            {
                m.DungeonInterruptionStorage.Save(new DungeonInterruptionData { PlayerInterruptionData = new PlayerInterruptionData
                {
                    Items = items.Select(x => new InterruptionItem { Item = x }).ToArray(),
                    EquipmentItemIds = new[] { 1, 2, 9 },
                } });
                return m.RescueItemsFromDungeonInterruptionData();
            }
            // With no interruption data, or with an interrupted run that carries no items, nothing
            // is rescued.
            Assert.False(m.RescueItemsFromDungeonInterruptionData());
            Assert.False(Rescue());
            // Item 1 is in the equipment list. Item 2 is too, but its last argument is set, which
            // the test name calls cursed. Item 3 is not listed, and id 9 matches no item.
            Assert.True(Rescue(new Item(1, 3, 15, null), new Item(2, 4, 9, null, true), new Item(3, 1, 2, null)));
            var bag = Game.Reload(g).Repository.BaggageItems.Items;
            // Only item 1 comes home equipped.
            Assert.Equal(new[] { (1, true), (2, false), (3, false) }, bag.Select(x => (x.Id, x.IsEquipped)));
        }

        [Fact]
        public void OpeningRedisplayResetsTheFlagWithoutATutorialDungeon()
        {
            var g = Game.Create();
            // Copies the test resources into the game's own folder so that the master file can be
            // edited without touching the originals.
            var src = Path.Combine(AppContext.BaseDirectory, "Resources");
            var root = Path.Combine(Game.Dir(g), "Resources");
            foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(root, Path.GetRelativePath(src, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            var json = Path.Combine(root, "Masters", "Dungeons.json");
            // Drops every line that mentions Tutorial from the copied Dungeons.json, then reloads
            // the masters from that copy.
            File.WriteAllLines(json, File.ReadAllLines(json).Where(x => !x.Contains("\"Tutorial\"")));
            g.LoadMastersAsync(new FolderResourceProvider(root), g.Serializer, CancellationToken.None).Wait();
            Assert.Null(g.DungeonModel.FindTutorialDungeonMasterId());
            g.DungeonModel.SetOpeningRead();
            g.DungeonModel.DebugOpeningRedisplay();
            // Without a tutorial dungeon the redisplay still clears the opening flag.
            Assert.False(Game.Reload(g).DungeonModel.IsOpeningRead);
        }
    }
}
