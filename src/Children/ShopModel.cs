/*
 * Builds the shop's view of master data against the player's synced state: which entries are on
 * sale, which are new since the last stored lineup, and which charge items are already bought.
 * Gold purchases charge through the product model, record the shop id as purchased and add the
 * item to baggage. Each purchase record pushes the recomputed lineup to SellingItemChanged. The ad
 * campaign part splits each UTC day into windows from the shop settings, tracks views in the
 * current window through a cached AdViewersInfo, and grants one medal per recorded view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrateVo.Bcl;
using BrateVo.DotRike.DataModels;
using BrateVo.DotRike.Utility;
using OcCommon.Inventories;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace BrateVo.DotRike.Game.Children
{
    public class ShopModel : ChildModelBase
    {
        MasterRepository Masters
        {
            get { return Parent.Masters; }
        }

        SyncRepository Repository
        {
            get { return Parent.Repository; }
        }

        public INotifyItemChangedInventory<Item> BaggageItems
        {
            get { return Repository.BaggageItems; }
        }

        public INotifyItemChangedItem<int> Gold
        {
            get { return Repository.Gold; }
        }

        public INotifyItemChangedItem<int> Medal
        {
            get { return Parent.ItemModel.Medal; }
        }

        public int TotalDungeonPlayTimeSeconds
        {
            get { return Repository.TotalDungeonPlayTimeSeconds.Item; }
        }

        public int GetBaggageCapacity(int characterMasterId)
        {
            return Parent.CharacterModel.GetBaggageCapacity(characterMasterId);
        }

        #region 販売中商品

        /// <summary>
        /// Emits the lazy SellingItems sequence, which is recomputed each time a subscriber
        /// enumerates it.
        /// </summary>
        Subject<IEnumerable<ShopMaster>> _sellingItemChanged = new Subject<IEnumerable<ShopMaster>>();

        public IObservable<IEnumerable<ShopMaster>> SellingItemChanged
        {
            get { return _sellingItemChanged; }
        }

        /// <summary>
        /// Not cached: each enumeration reruns the filter and rewrites IsNew on the shared master
        /// objects.
        /// </summary>
        public IEnumerable<ShopMaster> SellingItems
        {
            get
            {
                return GetSellingItems();
            }
        }

        private IEnumerable<ShopMaster> GetSellingItems()
        {
            foreach (var x in Masters.Shops)
            {
                // IsNew is set on every shop master reached, including ones filtered out below.
                x.IsNew = IsNew(x);

                if (x.Discriminator == ShopMasterType.Gold)
                {
                    if (!IsUnlocked(((ShopMasterGold)x).UnlockCondition))
                        continue;
                }

                if (IsAvailablePurchase(x))
                    yield return x;
            }
        }

        public IEnumerable<ShopMasterCharge> GetChargeShopSellingItems()
        {
            foreach (var x in Masters.Shops)
            {
                if (x.Discriminator == ShopMasterType.Charge)
                {
                    var chargeMaster = (ShopMasterCharge)x;
                    // Only character products, game-parameter products and the two recognised
                    // common products are yielded; other product types and other common ids are
                    // skipped.
                    switch (chargeMaster.Product.Discriminator)
                    {
                        case ChargeShopProductType.Character:
                            // A character product counts as bought once that character is
                            // unlocked, by whatever means.
                            chargeMaster.IsPurchased = Parent.CharacterModel.IsUnlocked(chargeMaster.Product.ProductMaster.CharacterMaster.Id);
                            yield return chargeMaster;
                            break;
                        case ChargeShopProductType.GameParameter:
                            // Counts as bought exactly when IsAvailablePurchase refuses the entry.
                            chargeMaster.IsPurchased = !IsAvailablePurchase(x);
                            yield return chargeMaster;
                            break;
                        case ChargeShopProductType.Common:
                            if (chargeMaster.Product.ProductMasterId == Masters.HomeSettingMaster.HideAdBannerProductMasterId)
                            {
                                // These two are judged from repository flags rather than from the
                                // purchased shop id list.
                                chargeMaster.IsPurchased = Repository.IsHideAdBanner.Item;
                                yield return chargeMaster;
                            }
                            else if (chargeMaster.Product.ProductMasterId == Masters.DungeonSettingMaster.SalvageProductMasterId)
                            {
                                chargeMaster.IsPurchased = Repository.IsDungeonSalvation.Item;
                                yield return chargeMaster;
                            }
                            break;
                    }
                }
            }
        }

        private bool IsUnlocked(UnlockConditionDungeon c)
        {
            // No condition means unlocked; otherwise the dungeon record needs AchievedCount of at
            // least Count, so Count 3 with 2 achievements stays locked, and a dungeon with no
            // record is locked.
            if (c == null)
                return true;

            var record = Repository.DungeonRecords.GetItem(c.DungeonMasterId.ToIdentity());
            if (record != null && record.AchievedCount >= c.Count)
                return true;

            return false;
        }

        /// <summary>
        /// 購入可能か判定します。(未購入か)
        /// </summary>
        private bool IsAvailablePurchase(ShopMaster master)
        {
            // Unlimited gold entries stay on sale even after purchase, because this returns before
            // the purchased-id check.
            if (master.Discriminator == ShopMasterType.Gold && ((ShopMasterGold)master).SellingType == SellingType.Unlimited)
                return true;

            if (master.Discriminator == ShopMasterType.Medal)
            {
                // 所持済のヘッドギアは購入不可
                var possessedHeadgearIds = Parent.ItemModel.GetHeadgearItemsForAllCharacters().Select(x => x.Id);
                // Only the first reward item of a medal entry is checked against the headgear the
                // player owns.
                var headgear = master.GetRewardItems().FirstOrDefault();
                if (headgear != null && possessedHeadgearIds.Contains(headgear.ItemMasterId))
                    return false;
            }

            // ヘッドギアパックを取得できる場合
            var headgearPack = master.TryGetHeadgearPack();
            if (headgearPack != null)
            {
                // すでに全て保有していたら購入不可
                var possessedHeadgearIds = Parent.ItemModel.GetHeadgearItemsForAllCharacters().Select(x => x.Id);
                // A pack with no items also counts as fully owned, since All is true for an empty
                // sequence.
                if (headgearPack.Items.All(x => possessedHeadgearIds.Contains(x.ItemMasterId)))
                    return false;
            }

            // 一度購入したアイテムは購入できない
            return Repository.PurchasedShopMasterIds.GetItemByAliased(master.Id) == default(Id);
        }

        /// <summary>
        /// 1回も見ていないショップマスターならtrueが返ります
        /// </summary>
        private bool IsNew(ShopMaster master)
        {
            // An empty stored lineup marks nothing as new, so entries only become new relative to
            // a lineup saved earlier.
            if (!Repository.ShopLineupIds.Items.Any())
                return false;

            return Repository.ShopLineupIds.GetItemByAliased(master.Id) == default(Id);
        }

        public bool CanEquipShopItem(ShopMaster master)
        {
            // True only when the first reward item maps to a character master and that character
            // is unlocked; otherwise false.
            var headgear = master.GetRewardItems().FirstOrDefault();
            {
                if (headgear != null)
                {
                    CharacterMaster characterMaster;
                    if (Parent.ItemModel.TryGetCharacterMaster(headgear.ItemMasterId, out characterMaster))
                    {
                        return Parent.CharacterModel.IsUnlocked(characterMaster.Id);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 現在の販売中商品のIDを登録します。(新着フラグOn/Off判定用)
        /// </summary>
        public void UpdateLineup()
        {
            // The ids of everything on sale now become the stored lineup, so those entries stop
            // being new on later enumerations.
            var currentLineups = SellingItems.Select(y => new Id(y.Id));

            var changeSet = new SyncDifferenceItem(nameof(SyncRepository.ShopLineupIds), InventoryItemChangedArg.Reset<Id>(currentLineups));
            Parent.Repository.ChangeImmediate(changeSet);
            Parent.SaveSyncResult();

            // SellingItems is lazy, so subscribers that enumerate it after the reset get IsNew
            // worked out against the lineup just stored.
            _sellingItemChanged.OnNext(SellingItems);
        }

        #endregion

        #region ゴールドショップ

        /// <summary>
        /// ゴールドと引き換えに商品を購入します
        /// </summary>
        public bool BuyItem(ShopMasterGold master)
        {
            // Gold is deducted before anything is recorded; if the balance is short, nothing
            // changes and false is returned.
            if (!Parent.ProductModel.PurchaseWithGold(master.SellingPrice))
                return false;

            // Unlimited entries are recorded too, and IsAvailablePurchase keeps them on sale
            // anyway.
            AddPurchasedShopMasterId(master.Id);

            // The new baggage item takes the id one above GetMaxItemId, with the master id and
            // value from master.Item.
            var item = new Item(Parent.ItemModel.GetMaxItemId() + 1, master.Item.ItemMasterId, master.Item.Value, null, false);
            Parent.ItemModel.AddBaggageItem(item); //荷物庫にアイテム追加

            return true;
        }

        internal void AddPurchasedShopMasterId(int shopMasterId)
        {
            var changeId = new Id(shopMasterId);

            // Rebuilds the whole list and applies it as a Reset; the save happens only when the id
            // is new, but subscribers get the lineup either way.
            var purchasedIds = Repository.PurchasedShopMasterIds.Items.ToList();
            if (!purchasedIds.Contains(changeId))
            {
                purchasedIds.Add(changeId);

                var diff = new SyncDifferenceItem(nameof(SyncRepository.PurchasedShopMasterIds), InventoryItemChangedArg.Reset(purchasedIds.Select(x => new Id(x.Value))));
                Repository.ChangeImmediate(diff);
                Parent.SaveSyncResult();
            }

            _sellingItemChanged.OnNext(SellingItems);
        }

        public int GetDuplicateHeadgears(ChargeShopProductHeadgearPack item, out RewardItem[] rewards)
        {
            var rewardList = new List<RewardItem>();

            int duplicateMedalsValue = 0;

            // Sums the medal prices of purchased medal entries whose first reward is in the pack
            // and collects those rewards; for example, two such entries priced 30 and 50 return
            // 80.
            foreach (var id in Repository.PurchasedShopMasterIds.Items)
            {
                var master = Masters.GetShop(id.Value);

                if (master.Discriminator != ShopMasterType.Medal)
                    continue;

                var reward = master.GetRewardItems().FirstOrDefault();
                if (reward == null)
                    continue;

                if (item.Items.Select(x => x.ItemMasterId).Contains(reward.ItemMasterId))
                {
                    rewardList.Add(reward);

                    var price = ((ShopMasterMedal)master).ProductMaster.Price;
                    // A non-medal price still adds the reward to the list but adds nothing to the
                    // total.
                    if (price.Discriminator == PriceType.Medal)
                    {
                        var priceMedal = (PriceMedal)price;
                        duplicateMedalsValue += priceMedal.Value;
                    }
                }
            }

            rewards = rewardList.ToArray();

            return duplicateMedalsValue;
        }

        #endregion

        private AdViewersInfo GetAdViewersInfo(DateTimeOffset? dt)
        {
            // A null time, as when the network time call yields no value, or an hour outside every
            // window gives no info.
            if (dt == null)
                return null;

            // The window is chosen by the UTC hour of the given time.
            var timeZone = GetTimeZone(dt.Value.UtcDateTime.Hour);
            if (timeZone == null)
                return null;

            // The cached info is rebuilt only when the time window or its day changes; views
            // recorded between calls are carried in its array.
            if (_nowAdViewersInfo == null || !_nowAdViewersInfo.Equals(timeZone, dt.Value))
            {
                _nowAdViewersInfo = new AdViewersInfo(Parent, dt.Value, timeZone);
            }

            return _nowAdViewersInfo;
        }

        public bool[] GetAdViewers()
        {
            // Each call asks for the network time; with no time or no active window the result is
            // an empty array.
            var info = GetAdViewersInfo(new TimeService().GetNtpTime());
            if (info == null)
                return new bool[] { };

            // Returns the cached array itself, so views marked later through WatchedAd show up in
            // it.
            return info.IsViews;
        }

        AdViewersInfo _nowAdViewersInfo;

        CampaignTimeZone GetTimeZone(int hour)
        {
            foreach (var x in Masters.ShopSettingMaster.TimeZones)
                if (x.WithinRange(hour))
                    return x;
            return null;
        }

        public void WatchedAd(int index)
        {
            // The view is recorded only when a network time and an active window exist; otherwise
            // the call does nothing.
            var now = new TimeService().GetNtpTime();
            var info = GetAdViewersInfo(now);
            if (info != null)
            {
                info.SetViews(now.Value, index);
            }
        }

        public bool TryGetNextCampaignTime(out DateTimeOffset nextDt)
        {
            nextDt = default(DateTimeOffset);

            var dt = new TimeService().GetNtpTime();

            var info = GetAdViewersInfo(dt);
            if (info == null)
                return false;

            // The next window is the one containing the current window's end hour. Its start is
            // placed on today's UTC date and moved a day ahead if not in the future, so at 22:00 a
            // next start of 6 becomes 06:00 tomorrow.
            var nextTimeZone = GetTimeZone(info.TimeZone.EndHour);
            if (nextTimeZone == null)
                return false;
            var utcDt = dt.Value.UtcDateTime;
            nextDt = new DateTimeOffset(utcDt.Year, utcDt.Month, utcDt.Day, nextTimeZone.StartHour, 0, 0, TimeSpan.Zero);
            if (nextDt <= utcDt) //過去データなら
                nextDt = nextDt.AddDays(1); //＋1にする
            return true;
        }

        public void ClearWatchedAd()
        {
            // Iterates over a snapshot because each removal changes the collection; the cache is
            // dropped so the next call rebuilds from the emptied list.
            foreach (var x in Repository.AdWatchedDateTimes.Items.ToArray())
            {
                var diff = new SyncDifferenceItem(nameof(SyncRepository.AdWatchedDateTimes), InventoryItemChangedArg.Remove(x));
                Repository.ChangeImmediate(diff);
            }
            _nowAdViewersInfo = null;
            Parent.SaveSyncResult();
        }

        private class AdViewersInfo
        {
            /// <summary>
            /// The window this info was built for; TryGetNextCampaignTime reads its EndHour.
            /// </summary>
            internal CampaignTimeZone TimeZone;
            internal bool[] IsViews;
            GameModel _game;
            DateTimeOffset _createdDt;

            internal AdViewersInfo(GameModel game, DateTimeOffset nowDt, CampaignTimeZone timeZone)
            {
                _game = game;
                _createdDt = nowDt;

                TimeZone = timeZone;
                var medalAcquisitionUpperLimit = _game.Masters.ShopSettingMaster.MedalAcquisitionUpperLimit;

                // One slot per medal the campaign allows; the first count slots start true, and a
                // count above the limit simply fills them all.
                IsViews = new bool[medalAcquisitionUpperLimit];

                var count = GetAdWatchedCount(_game.Repository, nowDt, timeZone);
                for (int i = 0; i < IsViews.Length; i++)
                {
                    IsViews[i] = i < count;
                }
            }

            internal void SetViews(DateTimeOffset nowDt, int index)
            {
                // An index past the last slot leaves the array unchanged, yet the view is still
                // stored and the medal still granted.
                if (index < IsViews.Length)
                {
                    IsViews[index] = true;
                }

                var list = new List<AdWatchedDateTime>();

                // The stored list is rewritten as this view plus earlier views inside the current
                // window, so views from older windows are dropped.
                list.Add(new AdWatchedDateTime(nowDt));

                foreach (var x in _game.Repository.AdWatchedDateTimes.Items.ToArray())
                {
                    if (WithinRange(nowDt, x.WatchedDateTime))
                    {
                        list.Add(x);
                    }
                }


                _game.Repository.ChangeImmediate(
                    new SyncDifferenceItem(nameof(SyncRepository.AdWatchedDateTimes), InventoryItemChangedArg.Reset<AdWatchedDateTime>(list)));

                _game.ItemModel.AddMedal(1);
            }

            internal bool Equals(CampaignTimeZone tz, DateTimeOffset nowDt)
            {
                // The cached info stays current when the window hours match and its creation time
                // falls inside the window that contains nowDt.
                return tz.StartHour == TimeZone.StartHour && tz.EndHour == TimeZone.EndHour && WithinRange(nowDt, _createdDt);
            }

            private int GetAdWatchedCount(SyncRepository repository, DateTimeOffset nowDt, CampaignTimeZone tz)
            {
                var count = 0;
                foreach (var x in repository.AdWatchedDateTimes.Items)
                {
                    if (WithinRange(nowDt, x.WatchedDateTime))
                        count++;
                }

                return count;
            }

            private bool WithinRange(DateTimeOffset nowDt, DateTimeOffset targetDt)
            {
                // Half-open range: a view exactly at the window start counts, and one exactly at
                // its end does not.
                return targetDt >= GetStartDt(nowDt) && targetDt < GetEndDt(nowDt);
            }

            private DateTimeOffset GetStartDt(DateTimeOffset nowDt)
            {
                // Window edges are UTC hours on nowDt's calendar date, shifted by a day when
                // needed, so windows that cross midnight work: with hours 22 to 2, at 01:00 the
                // window runs from 22:00 yesterday to 02:00 today, and at 23:00 from 22:00 today
                // to 02:00 tomorrow.
                var start = new DateTimeOffset(nowDt.Year, nowDt.Month, nowDt.Day, TimeZone.StartHour, 0, 0, TimeSpan.Zero);
                if (start > nowDt)
                    start = start.AddDays(-1);
                return start;
            }

            private DateTimeOffset GetEndDt(DateTimeOffset nowDt)
            {
                var end = new DateTimeOffset(nowDt.Year, nowDt.Month, nowDt.Day, TimeZone.EndHour, 0, 0, TimeSpan.Zero);
                if (end <= nowDt)
                    end = end.AddDays(1);
                return end;
            }
        }
    }
}
