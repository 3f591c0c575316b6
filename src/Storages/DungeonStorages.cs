using System;
using System.Collections.Generic;
using System.Linq;
using GeneratedCommon.Serialization;
using OcCommon.Storage;
using BrateVo.DotRike.DataModels;

namespace BrateVo.DotRike.Game
{
    /// <summary>One replay file per ranked result, named by the result's prefix.</summary>
    public class DungeonReplayStorage : SaveDataStorage<DungeonReplayData>
    {
        const string Extension = ".replay";

        public DungeonReplayStorage(IStorage storage, ISerializerFactory serializer, string aesKey)
            : base(storage.OpenFolder("DungeonReplay"), serializer, aesKey, true)
        {
        }

        public void Save(string fileNamePrefix, DungeonReplayData data) => SaveStorage(fileNamePrefix + Extension, data);

        /// <summary>Null when there is no replay with this prefix.</summary>
        public DungeonReplayData Read(string fileNamePrefix) => LoadStorage(fileNamePrefix + Extension);

        public void Delete(string fileNamePrefix) => DeleteStorage(fileNamePrefix + Extension);

        public void DeleteAll() => Storage.DeleteAll();
    }

    /// <summary>The state of an interrupted run, written by the dungeon screen.</summary>
    public class DungeonInterruptionStorage : SaveDataStorage<DungeonInterruptionData>
    {
        const string FileName = "DungeonInterruption.dat";

        public DungeonInterruptionStorage(IStorage storage, ISerializerFactory serializer, string aesKey)
            : base(storage.OpenFolder("DungeonInterruption"), serializer, aesKey, true)
        {
        }

        public DungeonInterruptionData Read() => LoadStorage(FileName);

        public void Save(DungeonInterruptionData data) => SaveStorage(FileName, data);
    }

    /// <summary>The replay of an interrupted run; written and read by the dungeon screen.</summary>
    public class DungeonReplayInterruptionStorage : SaveDataStorage<DungeonReplayData>
    {
        public DungeonReplayInterruptionStorage(IStorage storage, ISerializerFactory serializer, string aesKey)
            : base(storage.OpenFolder("DungeonReplayInterruption"), serializer, aesKey, true)
        {
        }
    }

    /// <summary>The last run's result; written and read by the dungeon screen.</summary>
    public class DungeonResultStorage : SaveDataStorage<AdventureResult>
    {
        public DungeonResultStorage(IStorage storage, ISerializerFactory serializer, string aesKey)
            : base(storage.OpenFolder("DungeonResult"), serializer, aesKey, true)
        {
        }
    }

    public class RankingStorage : SaveDataStorage<Ranking>
    {
        const string FileName = "Ranking.dat";
        readonly Func<MasterRepository> _masters;
        readonly DungeonReplayStorage _replayStorage;

        public RankingStorage(Func<MasterRepository> masters, IStorage storage, ISerializerFactory serializer, string aesKey, DungeonReplayStorage replayStorage)
            : base(storage.OpenFolder("Ranking"), serializer, aesKey, true)
        {
            _masters = masters;
            _replayStorage = replayStorage;
        }

        /// <summary>Each ranked dungeon's results, best first.</summary>
        public IReadOnlyDictionary<int, AdventureResult[]> Ranking =>
            (GetRanking()?.Items ?? new RankingEntry[0]).ToDictionary(x => x.DungeonMasterId, x => x.Items);

        /// <summary>Null when nothing was ranked.</summary>
        public Ranking GetRanking() => LoadStorage(FileName);

        public void ResetRanking(Ranking ranking) => SaveStorage(FileName, ranking);

        public void Delete() => DeleteStorage(FileName);

        /// <summary>
        /// Ranks the result among its dungeon's results, the deepest floor first and then the most
        /// gold (an earlier result stays ahead of an equal one), and cuts the list to the length the
        /// dungeon settings give. The replays of results that fall out are deleted.
        /// </summary>
        public void Add(AdventureResult result)
        {
            var entries = (GetRanking()?.Items ?? new RankingEntry[0]).ToList();
            var entry = entries.FirstOrDefault(x => x.DungeonMasterId == result.DungeonMasterId);
            if (entry == null)
            {
                entry = new RankingEntry { DungeonMasterId = result.DungeonMasterId, Items = new AdventureResult[0] };
                entries.Add(entry);
            }

            var ranked = entry.Items.Append(result)
                .OrderByDescending(x => x.CompletedFloorNumber)
                .ThenByDescending(x => x.Gold)
                .ToArray();
            var maxCount = _masters().DungeonSettingMaster.RankingMaxCount;
            foreach (var dropped in ranked.Skip(maxCount).Where(x => x.ReplayDataFileNamePrefix != null))
            {
                _replayStorage.Delete(dropped.ReplayDataFileNamePrefix);
            }

            entry.Items = ranked.Take(maxCount).ToArray();
            SaveStorage(FileName, new Ranking { Items = entries.ToArray() });
        }
    }

    /// <summary>A backup as bytes, encrypted like the save data.</summary>
    public class BackupSerializer : SaveDataStorage<Backup>
    {
        public BackupSerializer(ISerializerFactory serializer, string aesKey) : base(null, serializer, aesKey, true)
        {
        }

        public byte[] Serialize(Backup backup) => SerializeStorage(backup);

        public Backup Deserialize(byte[] data) => DeserializeStorage(data);
    }
}
