/*
 * Manages expeditions for one save: the ticket balance, starting and finishing an expedition,
 * daily limits on instant completion, unlocking content, and a clock check against network time.
 * All state lives in the parent's sync repository, and every mutation follows the same sequence:
 * build SyncDifferenceItem entries, apply them together with ChangeImmediate, then call
 * Parent.SaveSyncResult. Master data supplies ticket costs, reward tables, unlock conditions and
 * limits. FinishExpedition chains into reward selection and then UpdateUnlockState, so a completed
 * run can unlock dungeons, expeditions and characters. Ticket changes are also pushed to
 * subscribers through ExpeditionTicketChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using GeneratedCommon;
using GeneratedCommon.Dependency;
using GeneratedCommon.Repository;
using OcCommon.Inventories;
using OcCommon.Numerics;
using OcCommon.Randoms;
using OcCommon.Semantics;

namespace BrateVo.DotRike.Game.Children
{
    public class ExpeditionModel : ChildModelBase
    {
        /// <summary>
        /// Seeded from the current tick count cast to uint, so only the low 32 bits of the ticks
        /// feed the seed. One instance serves every reward roll, ability roll and item value roll
        /// in this model.
        /// </summary>
        private RandomBase _random = new MersenneTwisterRandom((uint) DateTime.Now.Ticks);
        /// <summary>
        /// Receives the new combined ticket total after AddExpeditionTicket or StartExpedition
        /// writes its changes; other repository writes do not raise it.
        /// </summary>
        private Subject<int> _expeditionTicketChanged = new Subject<int>();

        private MasterRepository Masters => Parent.Masters;
        private SyncRepository Repository => Parent.Repository;
        
        public INotifyItemChangedItem<CurrentExpedition> CurrentExpedition => Repository.CurrentExpedition;
        public IObservable<IInventoryItemChangedArg<ActionRecordExpedition>> UnlockedChanged => Repository.ExpeditionRecords.Changed;
        public IObservable<int> ExpeditionTicketChanged => _expeditionTicketChanged;

        /// <summary>
        /// Combined balance that StartExpedition checks the cost against; a missing purchased value
        /// counts as zero.
        /// </summary>
        public int ExpeditionTicket => FreeExpeditionTicket + PurchasedExpeditionTicket;
        public int FreeExpeditionTicket => Repository.ExpeditionTicket.Item;
        public int PurchasedExpeditionTicket => Repository.PurchasedExpeditionTicket.Item ?? 0;

        /// <summary>
        /// A null argument leaves that ticket kind untouched, and each result is clamped at zero.
        /// For example, 3 free tickets plus -5 stores 0. If both arguments are null, nothing is
        /// written, saved or emitted.
        /// </summary>
        public void AddExpeditionTicket(int? addFreeValue, int? addPurchasedValue)
        {
            var items = new List<SyncDifferenceItem>();
            if (addFreeValue != null)
            {
                var value = FreeExpeditionTicket + addFreeValue.Value;
                if (value < 0)
                {
                    value = 0;
                }
                items.Add(new SyncDifferenceItem(nameof(SyncRepository.ExpeditionTicket), InventoryItemChangedArg.Update(value)));
            }
            if (addPurchasedValue != null)
            {
                var value = PurchasedExpeditionTicket + addPurchasedValue.Value;
                if (value < 0)
                {
                    value = 0;
                }
                items.Add(new SyncDifferenceItem(nameof(SyncRepository.PurchasedExpeditionTicket), InventoryItemChangedArg.Update((int?)value)));
            }
            // The save and the event are tied to at least one change, so the notification carries
            // the total read back after the write.
            if (items.Count() > 0)
            {
                Repository.ChangeImmediate(items.ToArray());
                Parent.SaveSyncResult();
                
                _expeditionTicketChanged.OnNext(ExpeditionTicket);
            }
        }

        /// <summary>
        /// An expedition whose master has no unlock condition counts as open without any record.
        /// Otherwise, or when no master is found, it depends on a stored record flagged Unlocked.
        /// </summary>
        public bool IsUnlocked(int expeditionId)
        {
            var expeditionMaster = Masters.GetExpedition(expeditionId);
            if (expeditionMaster != null && expeditionMaster.UnlockCondition == null)
            {
                return true;
            }
            var record = Repository.ExpeditionRecords.GetItem(expeditionId.ToIdentity());
            if (record != null && record.Unlocked)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// An existing record is modified in place and sent as an Update. A missing one is created
        /// with the Unlocked flag set and sent as an Add, with 0 in the same constructor slot that
        /// FinishExpedition fills with 1 for a first completion.
        /// </summary>
        public void UnlockExpedition(int expeditionId)
        {
            SyncDifferenceItem diff;
            var record = Repository.ExpeditionRecords.GetItem(expeditionId.ToIdentity());
            if (record != null)
            {
                record.Unlocked = true;
                diff = new SyncDifferenceItem(nameof(SyncRepository.ExpeditionRecords),
                    InventoryItemChangedArg.Update(record));
            }
            else
            {
                record = new ActionRecordExpedition(expeditionId, 0, true);
                diff = new SyncDifferenceItem(nameof(SyncRepository.ExpeditionRecords),
                    InventoryItemChangedArg.Add(record));
            }

            Repository.ChangeImmediate(diff);
            Parent.SaveSyncResult();
        }

        public CurrentExpedition StartExpedition(int expeditionId, ExpeditionCharacter character)
        {
            // The master lookup is dereferenced directly, so an unknown id surfaces here as an
            // exception rather than a null return.
            var requiredTicketCount = Masters.GetExpedition(expeditionId).RequiredTicketCount;
            var freeExpeditionTicket = FreeExpeditionTicket;
            var purchasedExpeditionTicket = PurchasedExpeditionTicket;
            // Returns null before any state change when the combined balance is below the cost.
            if (requiredTicketCount > freeExpeditionTicket + purchasedExpeditionTicket)
            {
                return null; // チケット不足
            }

            // Purchased tickets are spent before free ones. For example, a cost of 5 with 2
            // purchased and 4 free leaves 0 purchased and 1 free.
            if (requiredTicketCount <= purchasedExpeditionTicket)
            {
                purchasedExpeditionTicket -= requiredTicketCount;
            }
            else
            {
                requiredTicketCount -= purchasedExpeditionTicket;
                purchasedExpeditionTicket = 0;
                freeExpeditionTicket -= requiredTicketCount;
            }

            // The start time uses UtcNow, the local clock, not the network time used by the
            // instant-completion checks.
            var ce = new CurrentExpedition(character, expeditionId, DateTimeOffset.UtcNow);
            ce.SetRepository(Masters);
            var diff = new List<SyncDifferenceItem>();
            // The new expedition and both ticket balances go into one ChangeImmediate call, so
            // they are applied together.
            diff.Add(new SyncDifferenceItem(nameof(SyncRepository.CurrentExpedition), InventoryItemChangedArg.Update(ce)));
            diff.Add(new SyncDifferenceItem(nameof(SyncRepository.ExpeditionTicket),
                InventoryItemChangedArg.Update(freeExpeditionTicket)));
            diff.Add(new SyncDifferenceItem(nameof(SyncRepository.PurchasedExpeditionTicket),
                InventoryItemChangedArg.Update((int?) purchasedExpeditionTicket)));

            Repository.ChangeImmediate(diff.ToArray());
            Parent.SaveSyncResult();
            
            _expeditionTicketChanged.OnNext(ExpeditionTicket);

            // Returns the item as read back from the repository after the change, not the local
            // object built above.
            return Repository.CurrentExpedition.Item;
        }

        /// <summary>
        /// A non-null time marks an instant completion. It must pass the daily limit first; if it
        /// fails, null is returned and the expedition stays in progress with no reward given.
        /// </summary>
        public ExpeditionResult FinishExpedition(DateTimeOffset? dt)
        {
            var current = Repository.CurrentExpedition.Item;
            if (current == null)
            {
                return null;
            }

            if (dt != null)
            {
                // 即時完了
                if (!TryIncrementExpeditionCompleteInstantlyCount(dt.Value))
                {
                    return null;
                }
            }

            var reward = ChooseReward(current.ExpeditionMaster);
            var diff = new List<SyncDifferenceItem>();
            diff.Add(new SyncDifferenceItem(nameof(SyncRepository.CurrentExpedition),
                InventoryItemChangedArg.Remove(current)));

            // A reward from the just-once table records only its master id in AcquiredItemIds,
            // which keeps it out of later just-once draws. An ordinary reward goes into the
            // storehouse as a full item.
            if (reward.lotteryFirstTime)
            {
                diff.Add(new SyncDifferenceItem(nameof(SyncRepository.AcquiredItemIds),
                    InventoryItemChangedArg.Add(new Id(reward.item.ItemMasterId))));
            }
            else
            {
                diff.Add(new SyncDifferenceItem(nameof(SyncRepository.StorehouseItems),
                    InventoryItemChangedArg.Add(reward.item)));
            }


            // Completion raises AchievedCount, which is the number the unlock conditions compare
            // against. A first completion creates the record already marked unlocked with a count
            // of 1.
            var record = Repository.ExpeditionRecords.GetItem(current.ExpeditionMasterId.ToIdentity());
            if (record != null)
            {
                record.AchievedCount++;
                diff.Add(new SyncDifferenceItem(nameof(SyncRepository.ExpeditionRecords),
                    InventoryItemChangedArg.Update(record)));
            }
            else
            {
                record = new ActionRecordExpedition(current.ExpeditionMasterId, 1, true);
                diff.Add(new SyncDifferenceItem(nameof(SyncRepository.ExpeditionRecords),
                    InventoryItemChangedArg.Add(record)));
            }

            Repository.ChangeImmediate(diff.ToArray());
            Parent.SaveSyncResult();
            // Runs after the save so the unlock checks read the updated AchievedCount.
            UpdateUnlockState();

            return new ExpeditionResult(reward.item, reward.dramaMasterId, current.Character, current.ExpeditionMaster);
        }

        /// <summary>
        /// Returns 0 when network time cannot be fetched. With no log, the full daily limit is
        /// returned. For example, with a limit of 3 and a log of 2 on the same local date, 1
        /// remains; a log from an earlier date leaves the full 3.
        /// </summary>
        public int GetCompleteInstantlyRemainingCount()
        {
            var dt = new TimeService().GetNtpTime();
            if (dt == null)
            {
                return 0;
            }

            var remaining = Masters.ExpeditionSettingMaster.CompleteInstantlyLimit;
            var log = Repository.ExpeditionCompleteInstantlyLog.Item;
            if (log == null)
            {
                return remaining;
            }

            // Days are compared as local calendar dates of both timestamps, not as 24-hour spans.
            if (log.DateTime.LocalDateTime.Date ==
                dt.Value.LocalDateTime.Date)
            {
                remaining -= log.Count;
                if (remaining < 0)
                {
                    remaining = 0;
                }
            }

            return remaining;
        }

        /// <summary>
        /// A missing log starts from count 0 at the given time. A log from another local date is
        /// reset to that time with count 1.
        /// </summary>
        private bool TryIncrementExpeditionCompleteInstantlyCount(DateTimeOffset dt)
        {
            var log = Repository.ExpeditionCompleteInstantlyLog.Item;
            if (log == null)
            {
                log = new ExpeditionCompleteInstantlyLog(dt, 0);
            }

            if (log.DateTime.LocalDateTime.Date == dt.LocalDateTime.Date)
            {
                log.Count++;
            }
            else
            {
                log.DateTime = dt;
                log.Count = 1;
            }

            // The count is checked after incrementing. With a limit of 3, a fourth use makes the
            // count 4 and returns false without writing the log.
            if (log.Count > Masters.ExpeditionSettingMaster.CompleteInstantlyLimit)
            {
                return false;
            }

            Repository.ChangeImmediate(new SyncDifferenceItem(
                nameof(SyncRepository.ExpeditionCompleteInstantlyLog),
                InventoryItemChangedArg.Update(log)));
            Parent.SaveSyncResult();
            return true;
        }

        /// <summary>
        /// Returns true, with the network time in serverTime, when another instant completion fits
        /// today: no log, a log from another local date, or a count still below the limit. If
        /// network time cannot be fetched, it returns false with a default DateTimeOffset.
        /// </summary>
        public bool TryGetExpeditionCompleteInstantlyDate(out DateTimeOffset serverTime)
        {
            var dt = new TimeService().GetNtpTime();
            if (dt == null)
            {
                serverTime = new DateTimeOffset();
                return false;
            }

            serverTime = dt.Value;
            var log = Repository.ExpeditionCompleteInstantlyLog.Item;
            if (log == null ||
                    log.DateTime.LocalDateTime.Date != dt.Value.LocalDateTime.Date ||
                    log.Count < Masters.ExpeditionSettingMaster.CompleteInstantlyLimit)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes the stored log so every day's count starts fresh. Nothing is written when no log
        /// exists.
        /// </summary>
        public void DebugClearCompleteInstantlyLog()
        {
            var log = Repository.ExpeditionCompleteInstantlyLog.Item;
            if (log != null)
            {
                Repository.ChangeImmediate(new SyncDifferenceItem(
                    nameof(SyncRepository.ExpeditionCompleteInstantlyLog),
                    InventoryItemChangedArg.Remove(log)));
                Parent.SaveSyncResult();
            }
        }

        /// <summary>
        /// Checks every dungeon, expedition and character master and commits all newly met unlocks
        /// in one change. Nothing is saved when none apply.
        /// </summary>
        internal void UpdateUnlockState()
        {
            var diff = new List<SyncDifferenceItem>();

            foreach (var dm in Masters.Dungeons)
            {
                var x = TryUnlockDungeon(dm.Id, dm.UnlockCondition);
                if (x != null)
                {
                    diff.Add(x.Value);
                }
            }

            foreach (var em in Masters.Expeditions)
            {
                var x = TryUnlockExpedition(em.Id, em.UnlockCondition);
                if (x != null)
                {
                    diff.Add(x.Value);
                }
            }

            foreach (var cm in Masters.Characters)
            {
                var x = TryUnlockCharacter(cm.Id, cm.UnlockCondition);
                if (x != null)
                {
                    diff.Add(x.Value);
                }
            }

            if (diff.Any())
            {
                Repository.ChangeImmediate(diff.ToArray());
                Parent.SaveSyncResult();
            }
        }

        /// <summary>
        /// Content with no condition is skipped, since it needs no record to be open. Content
        /// already marked unlocked is skipped too. When the condition is met, a new record is built
        /// with zero counters and sent as an Update, the same as an existing record.
        /// </summary>
        private SyncDifferenceItem? TryUnlockDungeon(int id, UnlockCondition uc)
        {
            if (uc == null)
            {
                return null;
            }

            var record = Repository.DungeonRecords.GetItem(id.ToIdentity());
            if (record != null && record.Unlocked)
            {
                return null;
            }

            if (IsUnlocked(uc))
            {
                if (record == null)
                {
                    record = new ActionRecordDungeon(id, 0, true, 0, 0, 0, 0, 0, null);
                }

                record.Unlocked = true;
                return new SyncDifferenceItem(nameof(SyncRepository.DungeonRecords),
                    InventoryItemChangedArg.Update(record));
            }

            return null;
        }

        /// <summary>
        /// Follows the same rules as TryUnlockDungeon, using expedition records, and also sends new
        /// records as an Update.
        /// </summary>
        private SyncDifferenceItem? TryUnlockExpedition(int id, UnlockCondition uc)
        {
            if (uc == null)
            {
                return null;
            }

            var record = Repository.ExpeditionRecords.GetItem(id.ToIdentity());
            if (record != null && record.Unlocked)
            {
                return null;
            }

            if (IsUnlocked(uc))
            {
                if (record == null)
                {
                    record = new ActionRecordExpedition(id, 0, true);
                }

                record.Unlocked = true;
                return new SyncDifferenceItem(nameof(SyncRepository.ExpeditionRecords),
                    InventoryItemChangedArg.Update(record));
            }

            return null;
        }

        private SyncDifferenceItem? TryUnlockCharacter(int id, UnlockCondition uc)
        {
            if (uc == null)
            {
                return null;
            }

            // Characters have no record object; being unlocked means their id is present in
            // UnlockedCharacterIds, so a match here prevents a duplicate Add.
            if (Repository.UnlockedCharacterIds.Items.Any(x => x.Value == id))
            {
                return null;
            }

            if (IsUnlocked(uc))
            {
                return new SyncDifferenceItem(nameof(SyncRepository.UnlockedCharacterIds),
                    InventoryItemChangedArg.Add(new Id(id)));
            }

            return null;
        }

        /// <summary>
        /// Only dungeon and expedition conditions are evaluated, and any other discriminator yields
        /// false. A condition is met when the referenced record's AchievedCount reaches Count. For
        /// example, Count 3 with 3 completions passes, while a missing record never passes.
        /// </summary>
        private bool IsUnlocked(UnlockCondition uc)
        {
            var ret = false;
            switch (uc.Discriminator)
            {
                case UnlockConditionType.Dungeon:
                    var udc = (UnlockConditionDungeon) uc;
                    var ar = Repository.DungeonRecords.GetItem(udc.DungeonMasterId.ToIdentity());

                    if (ar != null && ar.AchievedCount >= udc.Count)
                    {
                        ret = true;
                    }

                    break;
                case UnlockConditionType.Expedition:
                    var uec = (UnlockConditionExpedition) uc;
                    var ae = Repository.ExpeditionRecords.GetItem(uec.ExpeditionMasterId.ToIdentity());
                    if (ae != null && ae.AchievedCount >= uec.Count)
                    {
                        ret = true;
                    }

                    break;
            }

            return ret;
        }

        private (Item item, bool lotteryFirstTime, int? dramaMasterId) ChooseReward(ExpeditionMaster expeditionMaster)
        {
            Item item = null;
            int? dramaMasterId = null;
            var lotteryFirstTime = false;
            // 排他IDを取得
            var id = Parent.ItemModel.GetMaxItemId() + 1;

            var justOnceTable = expeditionMaster.JustOnceItemLotteryTable;
            // The just-once table is tried only when a roll from Next(10000) falls below its
            // Probability.
            if (justOnceTable != null && _random.Next(10000) < justOnceTable.Probability)
            {
                var im = GetJustOnceItem(justOnceTable.Rewards);
                // If every just-once item was already acquired, the draw falls through to the
                // ordinary reward table. Just-once items get value 0 and no ability.
                if (im != null)
                {
                    lotteryFirstTime = true;
                    dramaMasterId = justOnceTable.DramaMasterId;
                    item = new Item(id, im.Id, 0, null);
                }
            }

            if (item == null)
            {
                // Ordinary rewards also roll their ability and value from the same random source,
                // in that order.
                var im = Choose(expeditionMaster.Rewards);
                var ability = expeditionMaster.LotteryAbility(im, _random);
                item = new Item(id, im.Id, im.CalcItemValue(_random), ability);
            }

            item.With(Masters);

            return (item, lotteryFirstTime, dramaMasterId);
        }

        private ItemMaster GetJustOnceItem(ItemLotteryItem[] lotteryItem)
        {
            // An item counts as not yet acquired when the lookup returns default(Id). Returns null
            // when nothing is left, which ChooseReward treats as no just-once reward.
            var allowed = lotteryItem
                .Where(x => Repository.AcquiredItemIds.GetItem(x.ItemMasterId.ToIdentity()) == default(Id)).ToArray();
            if (!allowed.Any())
            {
                return null;
            }

            return Choose(allowed);
        }

        private ItemMaster Choose(ItemLotteryItem[] lotteryItem)
        {
            // Weighted draw over the summed weights. For example, weights 10, 30 and 60 give max
            // 100; a roll of 35 is not below 10, so 10 is subtracted, and the remaining 25 is below
            // 30, so the second item wins. An empty table sums to zero, which is passed straight
            // to Next.
            var max = lotteryItem.Sum(x => x.Probability);
            var random = _random.Next(max);
            foreach (var item in lotteryItem)
            {
                if (random < item.Probability)
                {
                    return item.ItemMaster;
                }

                random -= item.Probability;
            }

            // Reached only if the roll is not below the running remainder for any entry, which can
            // only happen when the summed weights and the roll disagree.
            throw new Exception("マスターデータに不整合があります");
        }

        /// <summary>
        /// Returns one of three values. True means the clock matches, or network time failed but
        /// the failure allowance is not yet used up. False means the local clock is 10 or more
        /// minutes away from network time. Null means network failures exceeded the allowance.
        /// </summary>
        public bool? ConfirmTime()
        {
            var currentNtpDateTime = new TimeService().GetNtpTime();
            if (currentNtpDateTime == null)
            {
                // Each network failure adds to the failure count and resets the run of successful
                // checks to 0.
                var count = Repository.ExpeditionNetworkFailedCount.Item + 1;
                Repository.ChangeImmediate(
                    new SyncDifferenceItem(nameof(SyncRepository.ExpeditionNetworkFailedCount),
                        InventoryItemChangedArg.Update(count)),
                    new SyncDifferenceItem(nameof(SyncRepository.ExpeditionValidationSuccessCount),
                        InventoryItemChangedArg.Update(0)));
                Parent.SaveSyncResult();
                var gameSetting = (GameSettingMasterCheat) Masters.GetGameSetting((int) GameSettingCategory.Cheat);
                // A missing NetworkFailedCountLimit is treated as int.MaxValue, which allows
                // unlimited failures.
                if (count <= (gameSetting.NetworkFailedCountLimit ?? int.MaxValue))
                {
                    return true;
                }

                return null;
            }

            // The difference is measured in either direction, so a clock that is fast or slow by
            // 10 minutes or more both yield false. Neither case writes anything to the repository.
            var timeSpan = DateTimeOffset.UtcNow - currentNtpDateTime.Value;

            var result = Math.Abs(timeSpan.TotalMinutes) < 10;
            if (result)
            {
                var success = new List<SyncDifferenceItem>();


                var gameSetting = (GameSettingMasterCheat) Masters.GetGameSetting((int) GameSettingCategory.Cheat);
                var count = Repository.ExpeditionValidationSuccessCount.Item + 1;
                // A missing requirement is treated as int.MaxValue, so the failure count is never
                // cleared. For example, with a requirement of 3 and 3 prior successes, the count
                // becomes 4, which exceeds 3, so both counters go back to 0.
                if (count > (gameSetting.RequiredSuccessiveSuccessCount ?? int.MaxValue))
                {
                    count = 0;
                    success.Add(new SyncDifferenceItem(nameof(SyncRepository.ExpeditionNetworkFailedCount),
                        InventoryItemChangedArg.Update(0)));
                }

                success.Add(new SyncDifferenceItem(nameof(SyncRepository.ExpeditionValidationSuccessCount),
                    InventoryItemChangedArg.Update(count)));

                Repository.ChangeImmediate(success.ToArray());
                Parent.SaveSyncResult();
            }

            return result;
        }
    }
}
