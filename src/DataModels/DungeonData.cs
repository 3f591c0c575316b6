/*
 * Data shapes for dungeon rankings, recorded runs, interrupted runs and backups. A Backup bundles
 * a SyncResult snapshot, the ranking and the replays, each replay paired with its file name
 * prefix, together with the time it was created. All of a Backup's values are fixed at
 * construction.
 */
using System;
using BrateVo.DotRike;

namespace BrateVo.DotRike.DataModels
{
    public class Ranking
    {
        /// <summary>
        /// One entry per ranked dungeon.
        /// </summary>
        public RankingEntry[] Items { get; set; }
    }

    /// <summary>One ranked dungeon's results, best first.</summary>
    public class RankingEntry
    {
        public int DungeonMasterId { get; set; }
        public AdventureResult[] Items { get; set; }
    }

    /// <summary>A recorded run, written and played back by the dungeon screen.</summary>
    public class DungeonReplayData
    {
        /// <summary>
        /// Raw bytes; nothing here reads their layout.
        /// </summary>
        public byte[] Data { get; set; }
    }

    /// <summary>What the dungeon screen stores when a run is interrupted.</summary>
    public class DungeonInterruptionData
    {
        public PlayerInterruptionData PlayerInterruptionData { get; set; }
    }

    public class PlayerInterruptionData
    {
        public InterruptionItem[] Items { get; set; }
        /// <summary>
        /// ItemModel.MovePlayerBaggageFromDungeonToHome takes an int array of this kind and marks
        /// an item equipped when its Id is in it.
        /// </summary>
        public int[] EquipmentItemIds { get; set; }
    }

    public class InterruptionItem
    {
        public Item Item { get; set; }
    }

    public class Backup
    {
        public Backup(SyncResult syncResult, Ranking ranking, BackupReplayData[] replayData, DateTimeOffset createdAt)
        {
            SyncResult = syncResult;
            Ranking = ranking;
            ReplayData = replayData;
            CreatedAt = createdAt;
        }

        public SyncResult SyncResult { get; }
        public Ranking Ranking { get; }
        public BackupReplayData[] ReplayData { get; }
        public DateTimeOffset CreatedAt { get; }
    }

    public class BackupReplayData
    {
        public BackupReplayData(string fileNamePrefix, DungeonReplayData dungeonReplayData)
        {
            FileNamePrefix = fileNamePrefix;
            DungeonReplayData = dungeonReplayData;
        }

        public string FileNamePrefix { get; }
        public DungeonReplayData DungeonReplayData { get; }
    }
}
