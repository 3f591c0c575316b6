/*
 * Moves the player's save state into and out of a Backup. GetBackup snapshots the sync repository,
 * the dungeon ranking and the replay files that the ranking points to. ResetFromBackup writes
 * these back through the parent GameModel.
 */
using GeneratedCommon.Serialization;
using BrateVo.DotRike.DataModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateVo.DotRike.Game.Children
{
    public class BackupModel:ChildModelBase
    {
        MasterRepository Masters => Parent.Masters;

        SyncRepository Repository => Parent.Repository;

        BackupSerializer _backupSerializer;
        /// <summary>
        /// Created on first use from the parent's serializer factory and AES key, both of which the
        /// GameModel constructor sets.
        /// </summary>
        BackupSerializer BackupSerializer => _backupSerializer ?? (_backupSerializer = new BackupSerializer(Parent.Serializer,Parent.AesKey));

        public Backup Deserialize(byte[] data)
        {
            return BackupSerializer.Deserialize(data);
        }

        public byte[] Serialize(Backup backup)
        {
            return BackupSerializer.Serialize(backup);
        }

        public int TotalDungeonPlayTimeSeconds => Repository.TotalDungeonPlayTimeSeconds.Item;

        public void ResetFromBackup(Backup backup)
        {
            // The sync result is restored first. ResetSyncResult saves it to storage and resets
            // the repository before the ranking and replays are written.
            Parent.ResetSyncResult(backup.SyncResult);
            Parent.DungeonModel.RankingStorage.ResetRanking(backup.Ranking);

            foreach (var replayData in backup.ReplayData)
            {
                Parent.DungeonModel.DungeonReplayStorage.Save(replayData.FileNamePrefix, replayData.DungeonReplayData);
            }
        }

        public Backup GetBackup()
        {
            var ranking = Parent.DungeonModel.RankingStorage.GetRanking();
            var replays = new List<BackupReplayData>();

            if (ranking != null)
            {
                // Flattens the results held by every ranking item, and each result names a replay
                // file prefix.
                var adventureResults = ranking.Items.SelectMany(x => x.Items);

                foreach (var result in adventureResults)
                {
                    var replayData = Parent.DungeonModel.DungeonReplayStorage.Read(result.ReplayDataFileNamePrefix);
                    // Results whose replay file reads back null are left out, so the backup holds
                    // only replays that exist.
                    if(replayData!=null)
                        replays.Add(new BackupReplayData(result.ReplayDataFileNamePrefix, replayData));
                }
            }

            // A null ranking is stored as is, together with an empty replay array.
            return new Backup(Repository.ToSyncResult(), ranking, replays.ToArray(),DateTimeOffset.Now);
        }
    }
}
