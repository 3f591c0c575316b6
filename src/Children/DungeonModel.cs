/*
 * Answers dungeon questions for the game screens, such as which dungeons to list, which are
 * unlocked or new, what has been achieved and which rewards are still open, by joining master data
 * from the parent with the player's synced repository. Changes are written as SyncDifferenceItem
 * batches through Repository.ChangeImmediate, and most public mutators then call
 * Parent.SaveSyncResult to persist them. AddAdventureResult is the main write path after a run: it
 * updates gold, the seen-dungeon lineup, rankings and the per-dungeon ActionRecordDungeon in one
 * batch. Several file-backed storages are created lazily and share the parent's storage,
 * serializer and key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OcCommon.Inventories;
using OcCommon.Sync;
using GeneratedCommon.Repository;


namespace BrateVo.DotRike.Game.Children
{
    public class DungeonModel : ChildModelBase
    {
        /// <summary>
        /// Both shortcuts read through Parent on every access, so a replaced master or sync
        /// repository on the parent is picked up without this model being rebuilt.
        /// </summary>
        MasterRepository Masters => Parent.Masters;
        SyncRepository Repository => Parent.Repository;

		#region bonus

        /// <summary>冒険解放の変更を監視</summary>
        public IObservable<IInventoryItemChangedArg<ActionRecordDungeon>> UnlockedChanged => Repository.DungeonRecords.Changed;
        /// <summary>ダンジョン救済が済んでいるかどうか</summary>
        public bool IsDungeonSalvation => Repository.IsDungeonSalvation.Item;
        /// <summary>バナー広告を非表示にするかどうか</summary>
        public bool IsHideAdBanner => Repository.IsHideAdBanner.Item;
        /// <summary>ゲーム経過時間</summary>
        public int TotalDungeonPlayTimeSeconds => Repository.TotalDungeonPlayTimeSeconds.Item;
        /// <summary>チュートリアルキャラクターマスタID</summary>
        public int TutorialCharacterMasterId => Masters.DungeonSettingMaster.TutorialCharacterMasterId;
        /// <summary>表示するダンジョン一覧</summary>
        public IEnumerable<DungeonMaster> DungeonItems => GetDungeonItems();

        /// <summary>
        /// Lazily walks every master dungeon and writes the computed achievement, unlock and new
        /// flags onto the master objects themselves before filtering, so callers read those values
        /// from the yielded items and each enumeration recomputes them.
        /// </summary>
        IEnumerable<DungeonMaster> GetDungeonItems()
        {
            foreach (DungeonMaster item in Masters.Dungeons)
            {
                item.Achievement = GetAchievement(item.Id);
                item.IsUnlocked = IsUnlocked(item.Id);
                // New is only evaluated for unlocked dungeons, so a locked dungeon is never
                // flagged new.
                item.IsNew = item.IsUnlocked && IsNew(item.Id);
                if (IsDisplayable(item)) yield return item;
            }
        }

        /// <summary>クリアしたフロア数</summary>
        public int GetCompletedFloorNumber(int dungeonMasterId) => Repository.DungeonRecords.GetItem(dungeonMasterId)?.CompletedFloorNumber ?? 0;

        /// <summary>
        /// Maps one achievement type to a record counter; with no record every type is false,
        /// including TimeAttackClear, which otherwise ignores the record and reads the global
        /// time-attack flag.
        /// </summary>
        bool IsAchieved(DungeonAchievementType type, ActionRecordDungeon record)
        {
            if (record is null) return false;

            switch (type)
            {
                case DungeonAchievementType.Common:
                    return record.AchievedCount > 0;
                case DungeonAchievementType.Specific:
                    return record.SpecialAchievedCount > 0;
                case DungeonAchievementType.Specific2:
                    return record.SpecialAchievedCountFromCheckpoint > 0;
                case DungeonAchievementType.TimeAttackClear:
                    return IsAchievedTimeAttack;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds the per-dungeon achievement map: Common is always present, Simple adds Specific
        /// and, only when the master has a checkpoint, Specific2, and TimeAttack adds
        /// TimeAttackClear. BossRush and Puzzle get only Common.
        /// </summary>
        public Dictionary<DungeonAchievementType, bool> GetAchievement(int dungeonMasterId)
        {
            DungeonMaster master = Masters.GetDungeon(dungeonMasterId);
            var result = new Dictionary<DungeonAchievementType, bool>();
            // May be null for a never-played dungeon; IsAchieved then reports every entry as
            // false.
            ActionRecordDungeon record = Repository.DungeonRecords.GetItem(dungeonMasterId);

            // 全てのダンジョンのタイプ
            result.Add(DungeonAchievementType.Common, IsAchieved(DungeonAchievementType.Common, record));

            // ダンジョンのタイプの種類
            switch (master.DungeonType)
            {
                case DungeonType.Simple:

                    // シンプル型に追加の達成タイプ
                    result.Add(DungeonAchievementType.Specific, IsAchieved(DungeonAchievementType.Specific, record));

                    // シンプル型に更に追加の達成タイプ（チェックポイントがあるダンジョン）
                    if (master.Checkpoint != null) result.Add(DungeonAchievementType.Specific2, IsAchieved(DungeonAchievementType.Specific2, record));
                    break;

                case DungeonType.TimeAttack:

                    // タイムアタック型に追加の達成タイプ
                    result.Add(DungeonAchievementType.TimeAttackClear, IsAchieved(DungeonAchievementType.TimeAttackClear, record));
                    break;

                case DungeonType.BossRush:

                    // ボスラッシュ型
                    break;

                case DungeonType.Puzzle:
                    // パズル型
                    break;
            }

            return result;
        }

        /// <summary>表示するかどうかの判定</summary>
        bool IsDisplayable(DungeonMaster master)
        {
            // 一度限りのダンジョンでないならばtrue
            if (!master.IsOneTime) return true;

            // データがなければtrue
            ActionRecordDungeon record = Repository.DungeonRecords.GetItem(master.Id);
            // A one-time dungeon with no record has never been cleared, so it stays listed.
            if (record == null) return true;

            // 一度もクリアしていなければtrue
            return record.AchievedCount <= 0;
        }

        /// <summary>新着かどうか</summary>
        bool IsNew(int masterId)
        {
            // 初回（新規に契約）は解放済みを含む全てのダンジョンを確認しているので新着はない
            if (!Repository.DungeonLineupIds.Items.Any()) return false;

            // 新規に契約ではないので確認したIDのリスト内に存在しないか確認
            return Repository.DungeonLineupIds.GetItemByAliased(masterId) == default(Id);
        }

        /// <summary>発見済みかどうか</summary>
        bool IsDiscovered(int masterId) => Repository.DungeonRecords.GetItem(masterId) != null;

        #endregion bonus

        #region storage

        /// <summary>
        /// Each storage below is created on first access and then reused, all built from the
        /// parent's GameStorage, Serializer and AesKey.
        /// </summary>
        DungeonInterruptionStorage _dungeonInterruptionStorage;
        public DungeonInterruptionStorage DungeonInterruptionStorage
            => _dungeonInterruptionStorage ?? (_dungeonInterruptionStorage = new DungeonInterruptionStorage(Parent.GameStorage, Parent.Serializer, Parent.AesKey));

        DungeonReplayStorage _dungeonReplayStorage;
        public DungeonReplayStorage DungeonReplayStorage
            => _dungeonReplayStorage ?? (_dungeonReplayStorage = new DungeonReplayStorage(Parent.GameStorage, Parent.Serializer, Parent.AesKey));

        DungeonReplayInterruptionStorage _dungeonReplayInterruptionStorage;
        public DungeonReplayInterruptionStorage DungeonReplayInterruptionStorage
            => _dungeonReplayInterruptionStorage ?? (_dungeonReplayInterruptionStorage = new DungeonReplayInterruptionStorage(Parent.GameStorage, Parent.Serializer, Parent.AesKey));

        DungeonResultStorage _dungeonResultStorage;
        public DungeonResultStorage DungeonResultStorage
            => _dungeonResultStorage ?? (_dungeonResultStorage = new DungeonResultStorage(Parent.GameStorage, Parent.Serializer, Parent.AesKey));

        RankingStorage _rankingStorage;
        /// <summary>
        /// RankingStorage gets a lambda for Masters so it reads the current master repository when
        /// it needs it, and it is handed the same DungeonReplayStorage instance this model exposes.
        /// </summary>
        public RankingStorage RankingStorage
            => _rankingStorage ?? (_rankingStorage = new RankingStorage(() => Masters, Parent.GameStorage, Parent.Serializer, Parent.AesKey, DungeonReplayStorage));

        #endregion storage

        /// <summary>チュートリアルをクリアしたかどうか</summary>
        public bool IsTutorialCleared
        {
            get
            {
                // False when no tutorial dungeon exists in the masters, as well as when it has no
                // clear recorded.
                int? masterId = FindTutorialDungeonMasterId();
                return masterId.HasValue && GetAchievedCount(masterId.Value) > 0;
            }
        }

        /// <summary>オープニング既読フラグ</summary>
        public bool IsOpeningRead => Repository.IsOpeningRead.Item;

        /// <summary>オープニングを既読にする</summary>
        public void SetOpeningRead()
        {
            // Applied to the repository first, then persisted; without the save the flag would
            // only live in memory.
            Repository.ChangeImmediate(new SyncDifferenceItem(nameof(Repository.IsOpeningRead), InventoryItemChangedArg.Update(true)));
            Parent.SaveSyncResult();
        }

        /// <summary>チュートリアルダンジョンマスタIDを検索（存在しない場合はnullで返す）</summary>
        public int? FindTutorialDungeonMasterId() =>
            Masters.Dungeons.FirstOrDefault(x => x.DungeonType == DungeonType.Tutorial)?.Id;

        /// <summary>オープニングを再表示できるようにする</summary>
        public void DebugOpeningRedisplay()
        {
            // Both changes go into one ChangeImmediate call so the read flag and the tutorial
            // record are reset together before the single save.
            var items = new List<SyncDifferenceItem>();

            // 未読にする
            items.Add(new SyncDifferenceItem(nameof(Repository.IsOpeningRead), InventoryItemChangedArg.Update(false)));

            // チュートリアルダンジョンにデータがあれば削除する
            int? tutorialMasterId = FindTutorialDungeonMasterId();
            // The tutorial record is only removed when both the tutorial master and its record
            // exist.
            var tutorialRecord = tutorialMasterId.HasValue ? Repository.DungeonRecords.GetItem(tutorialMasterId.Value) : null;
            if (tutorialRecord != null)
            {
                items.Add(new SyncDifferenceItem(nameof(Repository.DungeonRecords), InventoryItemChangedArg.Remove(tutorialRecord)));
            }

            Repository.ChangeImmediate(items.ToArray());
            Parent.SaveSyncResult();
        }

        /// <summary>エンドロールの再生があるかどうか</summary>
        public bool IsPlayEnding(int dungeonMasterId) => Masters.GetDungeon(dungeonMasterId).IsPlayEnding == true;

        /// <summary>エンドロールの再生を終えているかどうか</summary>
        public bool IsEndingRead => Repository.IsEndingRead.Item;

        /// <summary>エンドロールの再生を終えた状態にする</summary>
        public void SetEndingRead()
        {
            Repository.ChangeImmediate(new SyncDifferenceItem(nameof(Repository.IsEndingRead), InventoryItemChangedArg.Update(true)));
            Parent.SaveSyncResult();
        }

        /// <summary>エンドロールの再生を終えていない状態にする</summary>
        public void DebugEndingUnread()
        {
            Repository.ChangeImmediate(new SyncDifferenceItem(nameof(Repository.IsEndingRead), InventoryItemChangedArg.Update(false)));
            Parent.SaveSyncResult();
        }

        /// <summary>タイムアタックで99層達成しているかどうか</summary>
        public bool IsAchievedTimeAttack => Repository.IsAchievedTimeAttack.Item;

        /// <summary>タイムアタック99層達成の状態を未取得にする</summary>
        public void DebugResetAchievedTimeAttack()
        {
            Repository.ChangeImmediate(new SyncDifferenceItem(nameof(Repository.IsAchievedTimeAttack), InventoryItemChangedArg.Update(false)));
            Parent.SaveSyncResult();
        }

        /// <summary>新しい冒険の結果を追加する。</summary>
        /// <returns>ランキングに記録を追加したかどうかが返る。</returns>
        public bool AddAdventureResult(DungeonResultType resultType, AdventureResult result)
        {
            // Ranking is only reported as added when the ranking branch below runs.
            bool isAddedToRanking = false;
            DungeonMaster dungeonMaster = result.DungeonMaster;
            // Makes sure the shop lineup is filled before this result is saved.
            if (!Repository.ShopLineupIds.Items.Any()) Parent.ShopModel.UpdateLineup();
            var updates = new List<SyncDifferenceItem>();

            // 獲得金
            if (resultType == DungeonResultType.Result || resultType == DungeonResultType.RetryResult)
            {
                if (!dungeonMaster.IsPuzzle)
                {
                    // Adds the run's gold and clamps the total to 0..999999999; for example
                    // 999999990 held plus 20 earned stores 999999999, and a negative sum stores 0.
                    // Puzzle dungeons and non-result types such as Abort earn no gold.
                    int gold = Math.Max(0, Math.Min(Repository.Gold.Item + result.Gold, 999999999));
                    updates.Add(new SyncDifferenceItem(nameof(Repository.Gold), InventoryItemChangedArg.Update(gold)));
                }
            }

            // 次に挑戦できるダンジョンを確定する
            updates.Add(GetUpdateLineup(result.DungeonMasterId));

            // パンを拾うフラグをリセットする
            updates.Add(new SyncDifferenceItem(nameof(Repository.IsAcquiredBread), InventoryItemChangedArg.Update(false)));

            // ランキングの情報を更新する
            if (!dungeonMaster.IsOneTime && resultType.IsNormalResult())
            {
                // Only non-one-time Normal, TimeAttack and BossRush dungeons with a normal result
                // type are ranked; the ranking is written immediately, ahead of the repository
                // batch.
                if (dungeonMaster.IsNormal || dungeonMaster.IsTimeAttack || dungeonMaster.IsBossRush)
                {
                    isAddedToRanking = true;
                    RankingStorage.Add(result);
                }
            }

            // 冒険記録を更新する
            ActionRecordDungeon actionRecord = Repository.DungeonRecords.GetItem(result.DungeonMasterId);
            // A first play creates a new record sent as Add, otherwise the existing record is sent
            // as Update; the counters below are changed on the same instance the argument was
            // built from.
            var actionRecordArg = actionRecord is null
                ? InventoryItemChangedArg.Add(actionRecord = new ActionRecordDungeon(result.DungeonMasterId, 0, true, 0, 0, 0, 0, 0, null))
                : InventoryItemChangedArg.Update(actionRecord);

            if (resultType == DungeonResultType.Result)
            {
                // A clear counts as special only when skin diving without a boost, and it goes to
                // the checkpoint counter or the plain one depending on where the run started.
                actionRecord.AchievedCount++;
                if (result.IsSkinDiving && !result.IsBoosted)
                {
                    if (result.IsStartFromCheckpoint) ++actionRecord.SpecialAchievedCountFromCheckpoint;
                    else ++actionRecord.SpecialAchievedCount;
                }

                // Seal flags are OR-ed into the stored value, so flags set by earlier clears are
                // kept; a null stored value counts as 0.
                if (result.Sealed != null) actionRecord.Sealed = result.Sealed.Value | (actionRecord.Sealed ?? 0);
            }
            else if (resultType == DungeonResultType.Abort)
            {
                // Every other result type only increments TotalPlayCount below.
                actionRecord.FailCount++;
            }

            // 総プレイ回数
            actionRecord.TotalPlayCount++;

            // 進行度が最大のフロア数よりも上回っていたら更新する
            if (result.CompletedFloorNumber > actionRecord.CompletedFloorNumber)
                actionRecord.CompletedFloorNumber = result.CompletedFloorNumber;

            // Records are appended in the order built here and applied as one batch, so gold,
            // lineup, bread flag, record, last character and boosting flag change together.
            updates.Add(new SyncDifferenceItem(nameof(Repository.DungeonRecords), actionRecordArg));

            // その他
            updates.Add(new SyncDifferenceItem(nameof(Repository.LatestSelectedCharacterId), InventoryItemChangedArg.Update<int?>(result.CharacterMasterId)));
            updates.Add(new SyncDifferenceItem(nameof(Repository.IsBoosting), InventoryItemChangedArg.Update<bool?>(false)));
            Repository.ChangeImmediate(updates.ToArray());
            Parent.SaveSyncResult();
            // Runs after the batch and save so the expedition unlock check sees the updated
            // dungeon records.
            Parent.ExpeditionModel.UpdateUnlockState();
            return isAddedToRanking;
        }

        /// <summary>
        /// Builds a Reset of the seen-dungeon lineup: with an existing list it re-sends every id
        /// plus this dungeon's id; with an empty list it seeds the list with all dungeons that
        /// IsUnlocked reports now, which is what keeps IsNew false for those.
        /// </summary>
        SyncDifferenceItem GetUpdateLineup(int dungeonMasterId)
        {
            IEnumerable<Id> ids;
            if (Repository.DungeonLineupIds.Items.Any())
            {
                List<Id> idList = Repository.DungeonLineupIds.Items.ToList();
                idList.Add(new Id(dungeonMasterId));
                ids = idList;
            }
            else
            {
                // Deferred query: it is evaluated when the Reset argument enumerates it, not here.
                ids = Masters.Dungeons.Where(x => IsUnlocked(x.Id)).Select(y => new Id(y.Id));
            }

            return new SyncDifferenceItem(nameof(Repository.DungeonLineupIds), InventoryItemChangedArg.Reset(ids));
        }

        /// <summary>
        /// One-time save migration: returns false with no change when the repository version is
        /// already at or above saveDataVersion; otherwise every record with a nonzero AchievedCount
        /// gets SealType.AttackOnce OR-ed into Sealed, and the version is raised so the next call
        /// does nothing.
        /// </summary>
        public static bool UpdateDungeonRecords(SyncRepository repository, int saveDataVersion)
        {
            if (repository.DataVersion >= saveDataVersion) return false;
            // Ids are copied to an array first so the loop does not enumerate the collection it
            // changes.
            var ids = repository.DungeonRecords.Items.Select(x => x.MasterId).ToArray();
            foreach (int id in ids)
            {
                ActionRecordDungeon record = repository.DungeonRecords.GetItem(id);
                int achievedCount = record.AchievedCount;
                if (achievedCount != 0)
                {
                    record.Sealed = (record.Sealed ?? 0) | SealType.AttackOnce;
                    var arg = InventoryItemChangedArg.Update(record);
                    repository.ChangeImmediate(new SyncDifferenceItem(nameof(repository.DungeonRecords), arg));
                }
            }

            // The version is set after all records are changed and whether or not any record
            // needed a change.
            repository.SetVersion(saveDataVersion);
            return true;
        }

        /// <summary>ダンジョンが解放されているか</summary>
        public bool IsUnlocked(int dungeonId)
        {
            // A dungeon whose master has no unlock condition is unlocked without any record;
            // otherwise the record's Unlocked flag decides, and a missing record means locked.
            var dungeonMaster = Masters.GetDungeon(dungeonId);
            if (dungeonMaster != null && dungeonMaster.UnlockCondition == null)
            {
                return true;
            }

            var actionRecord = Repository.DungeonRecords.GetItem(dungeonId);
            if (actionRecord != null && actionRecord.Unlocked)
            {
                return true;
            }

            return false;
        }

        /// <summary>ダンジョンを解放する（ダンジョンを解放する前なら解放状態にする）</summary>
        public void UnlockDungeon(int dungeonId)
        {
            SyncDifferenceItem item;
            // An existing record gets Unlocked set and is sent as Update; without one a fresh
            // record is added.
            ActionRecordDungeon actionRecord = Repository.DungeonRecords.GetItem(dungeonId);
            if (actionRecord != null)
            {
                actionRecord.Unlocked = true;
                item = new SyncDifferenceItem(nameof(Repository.DungeonRecords), InventoryItemChangedArg.Update(actionRecord));
            }
            else
            {
                actionRecord = new ActionRecordDungeon(dungeonId, 0, true, 0, 0, 0, 0, 0, null);
                item = new SyncDifferenceItem(nameof(Repository.DungeonRecords), InventoryItemChangedArg.Add(actionRecord));
            }

            Repository.ChangeImmediate(item);
            Parent.SaveSyncResult();
        }

        /// <summary>
        /// Marks every master dungeon as cleared once more, with seals reset to 0 and progress set
        /// to its full floor count; each dungeon is applied separately and a single save follows
        /// the loop.
        /// </summary>
        public void DebugUnlockAllDungeon()
        {
            foreach (DungeonMaster dungeonMaster in Masters.Dungeons)
            {
                ActionRecordDungeon actionRecord = Repository.DungeonRecords.GetItem(dungeonMaster.Id);
                IInventoryItemChangedArg<ActionRecordDungeon> arg;
                if (actionRecord != null)
                {
                    arg = InventoryItemChangedArg.Update(actionRecord);
                }
                else
                {
                    actionRecord = new ActionRecordDungeon(dungeonMaster.Id, 0, true, 0, 0, 0, 0, 0, null);
                    arg = InventoryItemChangedArg.Add(actionRecord);
                }

                actionRecord.AchievedCount++;
                actionRecord.Sealed = 0;
                actionRecord.TotalPlayCount++;
                actionRecord.CompletedFloorNumber = dungeonMaster.FloorCount;
                Repository.ChangeImmediate(new SyncDifferenceItem(nameof(Repository.DungeonRecords), arg));
            }
            Parent.SaveSyncResult();
        }

        public void UnlockDungeonSalvation()
        {
            Repository.ChangeImmediate(new SyncDifferenceItem(nameof(Repository.IsDungeonSalvation), InventoryItemChangedArg.Update(true)));
            Parent.SaveSyncResult();
        }

        /// <summary>
        /// Takes the first entry of each ranking list; the array is rebuilt from RankingStorage on
        /// every access, including each GetBestAdventureResult call.
        /// </summary>
        public AdventureResult[] BestAdventureResult => RankingStorage.Ranking.Select(x => x.Value.First()).ToArray();
        public AdventureResult GetBestAdventureResult(int dungeonMasterId) => BestAdventureResult.FirstOrDefault(x => x.DungeonMasterId == dungeonMasterId);

        /// <summary>挑戦回数</summary>
        public int GetAchievedCount(int dungeonMasterId) => Repository.DungeonRecords.GetItem(dungeonMasterId)?.AchievedCount ?? 0;
        /// <summary>総プレイ回数</summary>
        public int GetTotalPlayCount(int dungeonMasterId) => Repository.DungeonRecords.GetItem(dungeonMasterId)?.TotalPlayCount ?? 0;
        /// <summary>封印情報</summary>
        public SealType? GetSealed(DungeonMaster dungeonMaster)
        {
            // Ranked dungeon types return the record's seal flags, or 0 when there is no record or
            // no flags; every other type returns null.
            if (dungeonMaster.IsNormal || dungeonMaster.IsTimeAttack || dungeonMaster.IsBossRush)
            {
                return Repository.DungeonRecords.GetItem(dungeonMaster.Id)?.Sealed ?? 0;
            }
            return default;
        }

        /// <summary>フロアのダンジョンの報酬を取得する</summary>
        public GiftMaster GetDungeonReward(int characterMasterId, int dungeonMasterId, int floorNumber)
        {
            DungeonMaster master = Masters.GetDungeon(dungeonMasterId);
            if (master.DungeonRewards == null) return null;

            // A reward without a FloorNumber belongs to the last floor; with FloorCount 30 such an
            // entry matches floorNumber 30 only.
            var dungeonReward = master.DungeonRewards.FirstOrDefault(x => (x.FloorNumber ?? master.FloorCount) == floorNumber);
            if (dungeonReward == null) return null;

            GiftMaster giftMaster = dungeonReward.GiftMaster;
            // When the reward has no shared gift it falls back to the entry for this character.
            if (giftMaster is null) giftMaster = dungeonReward.GiftForEachCharacters.First(x => x.CharacterMasterId == characterMasterId).GiftMaster;
            // Returns the gift only while its id is absent from the opened list, so an already
            // opened reward yields null.
            return Repository.OpenedDungeonRewardGiftIds.GetItem(giftMaster.Id) == default(Id) ? giftMaster : null;
        }

        /// <summary>ダンジョンの報酬をゲット</summary>
        public void OpenDungeonReward(int giftMasterId)
        {
            // Guards against granting the same gift twice and against unknown gift ids.
            if (Repository.OpenedDungeonRewardGiftIds.Items.Any(x => x.Value == giftMasterId)) return;
            GiftMaster giftMaster = Masters.GetGift(giftMasterId);
            if (giftMaster == null) return;

            var updates = new List<SyncDifferenceItem>();
            updates.Add(new SyncDifferenceItem(nameof(Repository.OpenedDungeonRewardGiftIds), InventoryItemChangedArg.Add(new Id(giftMasterId))));

            var items = new List<RewardItem>();
            foreach (RewardItem item in giftMaster.Items)
            {
                // Items of this category are recorded only as acquired item ids; all other items
                // go to the storehouse.
                if (item.ItemMaster.Type == ItemCategoryType.アビリティを習得した冒険者)
                {
                    updates.Add(new SyncDifferenceItem(nameof(Repository.AcquiredItemIds), InventoryItemChangedArg.Add(new Id(item.ItemMasterId))));
                }
                else
                {
                    items.Add(item);
                }
            }

            // The opened-gift mark and acquired ids are applied before the storehouse items are
            // added.
            Repository.ChangeImmediate(updates.ToArray());
            Parent.ItemModel.AddStorehouseItems(items.ToArray());
        }

        /// <summary>取得済みのダンジョン報酬を未取得の状態に戻す</summary>
        public void DebugUnopenedDungeonRewards()
        {
            var updates = new List<SyncDifferenceItem>();
            // Builds one Remove per opened gift id and applies them all in one batch.
            foreach (Id id in Repository.OpenedDungeonRewardGiftIds.Items)
            {
                updates.Add(new SyncDifferenceItem(nameof(Repository.OpenedDungeonRewardGiftIds), InventoryItemChangedArg.Remove(id)));
            }
            Repository.ChangeImmediate(updates.ToArray());
            Parent.SaveSyncResult();
        }

        /// <summary>タイムアタック 99層到達報酬をゲット</summary>
        public void OpenTimeAttackReward(int giftMasterId)
        {
            // The time-attack flag both records the achievement and limits this reward to one
            // grant.
            if (IsAchievedTimeAttack) return;

            GiftMaster giftMaster = Masters.GetGift(giftMasterId);
            if (giftMaster == null) return;
            Repository.ChangeImmediate(new SyncDifferenceItem(nameof(Repository.IsAchievedTimeAttack), InventoryItemChangedArg.Update(true)));
            Parent.ItemModel.AddStorehouseItems(giftMaster.Items);
        }

        /// <summary>チェックポイントからダンジョンを始められるかどうかの判定</summary>
        public bool TryStartFromCheckpoint(int dungeonMasterId, out Checkpoint checkpoint)
        {
            DungeonMaster master = Masters.GetDungeon(dungeonMasterId);
            // The checkpoint is passed out even when the method returns false, and it is null when
            // the master has none.
            checkpoint = master.Checkpoint;
            if (master.Checkpoint == null) return false;

            int floorNumber = GetCompletedFloorNumber(dungeonMasterId);
            // A dungeon with no completed floor can never start from its checkpoint.
            if (floorNumber == 0) return false;

            // Allowed when the next floor reaches the checkpoint: with a checkpoint on floor 10, 9
            // completed floors gives true and 8 gives false.
            return floorNumber + 1 >= checkpoint.FloorNumber;
        }

        /// <summary>ランキング情報を削除する</summary>
        public void ClearScoreRankings()
        {
            // Ranking and replay data are deleted together, since the ranking storage is built
            // with the replay storage.
            RankingStorage.Delete();
            DungeonReplayStorage.DeleteAll();
        }

        /// <summary>途中終了時の所持品を取得し冒険者データに更新する</summary>
        public bool RescueItemsFromDungeonInterruptionData()
        {
            try
            {
                // Any failure while reading or moving the saved interruption data is swallowed and
                // reported as false.
                var interruptionData = DungeonInterruptionStorage.Read();
                var items = interruptionData.PlayerInterruptionData.Items.Select(x => x.Item).ToArray();
                // Only equipment ids that match a carried item that is not cursed stay equipped
                // when the items move home.
                var equipmentIds = interruptionData.PlayerInterruptionData.EquipmentItemIds.Where(eqId =>
                {
                    var eqItem = items.FirstOrDefault(x => x.Id == eqId);
                    return eqItem != null && !eqItem.IsCursed;
                }).ToArray();

                Parent.ItemModel.MovePlayerBaggageFromDungeonToHome(equipmentIds, items);
                // True only when the interruption data held at least one item.
                return items.Any();
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}
