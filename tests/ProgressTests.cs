/*
 * Checks how saved progress is written, loaded, upgraded and deleted. Store and Root open the same
 * Storage folder that Game.Create used. A test can therefore read or replace the saved file
 * directly and then see what a reloaded GameModel makes of it.
 */
using System.IO;
using System.Linq;
using OcCommon.Inventories;
using OcCommon.Storage;
using Xunit;

namespace BrateVo.DotRike.Game.Tests
{
    public class ProgressTests
    {
        /// <summary>
        /// Uses the same serializer and key as the game so that files it writes can be read back.
        /// </summary>
        static SyncResultStorage Store(GameModel g) => new SyncResultStorage(Root(g), g.Serializer, Game.Key);
        static FolderStorage Root(GameModel g) => new FolderStorage(Path.Combine(Game.Dir(g), "Storage"));

        static void SetGold(GameModel g, int gold)
        {
            // Applies the gold change at once and saves straight away, so the next reload sees it.
            g.Repository.ChangeImmediate(new SyncDifferenceItem(nameof(SyncRepository.Gold), InventoryItemChangedArg.Update(gold)));
            g.SaveSyncResult();
        }

        [Fact]
        public void ProgressIsSavedLoadedAndDeleted()
        {
            var g = Game.Create();
            Assert.Equal(1, g.Repository.DataVersion);
            // A new game has nothing on disk until something is saved.
            Assert.Null(Store(g).Load());
            SetGold(g, 50);
            Assert.Equal(50, Game.Reload(g).Repository.Gold.Item);
            g.DeleteSyncResult();
            var next = Game.Reload(g);
            // After deletion, a reload starts from zero gold and the current data version 1.
            Assert.Equal(0, next.Repository.Gold.Item);
            Assert.Equal(1, next.Repository.DataVersion);
        }

        [Fact]
        public void AnOlderSaveSealsClearedDungeonsAndIsWrittenBack()
        {
            var g = Game.Create();
            g.DungeonModel.AddAdventureResult(DungeonResultType.Result, Game.Result(g, 2));
            var d2 = g.Masters.GetDungeon(2);
            Assert.Equal((SealType?)0, Game.Reload(g).DungeonModel.GetSealed(d2));
            var old = g.Repository.ToSyncResult();
            // Rewriting the save with data version 0 makes the next load treat it as older.
            old.DataVersion = 0;
            Store(g).Save(old);
            var m = Game.Reload(g).DungeonModel;
            // Loading the older save seals the cleared dungeon 2 with AttackOnce, while uncleared
            // dungeon 4 keeps 0.
            Assert.Equal(SealType.AttackOnce, m.GetSealed(d2));
            Assert.Equal((SealType?)0, m.GetSealed(g.Masters.GetDungeon(4)));
            var saved = Store(g).Load();
            // The upgraded save is written back at version 1 with the seal in place.
            Assert.Equal(1, saved.DataVersion);
            Assert.Equal(SealType.AttackOnce, saved.DungeonRecords.Single(x => x.MasterId == 2).Sealed);
        }

        [Fact]
        public void LoadingRecomputesUnlocksFromTheSavedRecordsAndWritesThemBack()
        {
            var g = Game.Create();
            var sync = g.Repository.ToSyncResult();
            // A single record for dungeon 2 replaces the saved dungeon records.
            sync.DungeonRecords = new[] { new ActionRecordDungeon(2, 1, true, 0, 0, 0, 1, 1, null) };
            Store(g).Save(sync);
            var next = Game.Reload(g);
            Assert.True(next.DungeonModel.IsUnlocked(3));
            Assert.True(next.CharacterModel.IsUnlocked(2));
            // The load unlocks dungeon 3 and character 2 from that record and saves the new
            // dungeon 3 record.
            Assert.Contains(Store(g).Load().DungeonRecords, x => x.MasterId == 3);
        }

        [Fact]
        public void DebugDeleteAllStorageWipesEverySaveAndTheCache()
        {
            var g = Game.Create();
            g.DungeonModel.AddAdventureResult(DungeonResultType.Result, Game.Result(g, 2));
            // Creates a Masters folder in the cache so its removal can be checked.
            var cache = Directory.CreateDirectory(Path.Combine(Game.Dir(g), "Cache", "Masters")).FullName;
            g.DebugDeleteAllStorage();
            Assert.False(Directory.Exists(Path.Combine(Game.Dir(g), "Storage")));
            // Both the Storage folder and the cached masters are gone, and the reload finds no
            // record of the cleared run.
            Assert.False(Directory.Exists(cache));
            var m = Game.Reload(g).DungeonModel;
            Assert.Equal(0, m.GetAchievedCount(2));
            Assert.Null(m.GetBestAdventureResult(2));
        }

        [Fact]
        public void StaticClearWipesTheSaveWithoutAKey()
        {
            var g = Game.Create();
            SetGold(g, 5);
            // Clear takes only the folder, with no serializer or key.
            SyncResultStorage.Clear(Root(g));
            Assert.Equal(0, Game.Reload(g).Repository.Gold.Item);
        }
    }
}
