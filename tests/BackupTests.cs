/*
 * Checks the backup round trip. Two dungeon-2 results are recorded, and only one of them has a
 * saved replay. The backup is serialized, restored into a second game and reloaded. That game must
 * then show the first game's progress, gold, ranking and replay.
 */
using System.Linq;
using BrateVo.DotRike.DataModels;
using Xunit;

namespace BrateVo.DotRike.Game.Tests
{
    public class BackupTests
    {
        [Fact]
        public void BackupRestoresProgressRankingAndReplaysIntoAFreshGame()
        {
            var game = Game.Create();
            Assert.Empty(game.BackupModel.GetBackup().ReplayData);
            foreach (var (prefix, floor) in new[] { ("r1", 5), ("r2", 3) })
            {
                var result = Game.Result(game, 2, floor, 50);
                result.ReplayDataFileNamePrefix = prefix;
                game.DungeonModel.AddAdventureResult(DungeonResultType.Result, result);
            }
            game.DungeonModel.DungeonReplayStorage.Save("r1", new DungeonReplayData { Data = new byte[] { 1, 2, 3 } });
            var backup = game.BackupModel.GetBackup();
            // Only r1 has replay data saved, so only its replay goes into the backup, although
            // both results were added.
            Assert.Equal(new[] { "r1" }, backup.ReplayData.Select(x => x.FileNamePrefix));

            var fresh = Game.Create();
            fresh.BackupModel.ResetFromBackup(fresh.BackupModel.Deserialize(game.BackupModel.Serialize(backup)));
            fresh = Game.Reload(fresh);
            // Gold 100 is the two results' 50 each, and floor 5 is the higher of the two floors, 5
            // and 3.
            Assert.Equal((5, 100), (fresh.DungeonModel.GetCompletedFloorNumber(2), fresh.ItemModel.Gold.Item));
            Assert.Equal(new[] { "r1", "r2" }, fresh.DungeonModel.RankingStorage.Ranking[2].Select(x => x.ReplayDataFileNamePrefix));
            Assert.Equal(new byte[] { 1, 2, 3 }, fresh.DungeonModel.DungeonReplayStorage.Read("r1").Data);
        }
    }
}
