/*
 * Serves the home screen: it reads gift, review, trophy, boost and ad-banner state from the
 * parent's synced repository and writes changes back to it. Gift offers are checked against the
 * master data, and the daily gift against network time. Each write goes through
 * Repository.ChangeImmediate as a difference keyed by a property-name string. Most flag setters
 * then call Parent.SaveSyncResult. Opened gifts also add their items through Parent.ItemModel. The
 * nested chooser cycles drama ids in shuffled rounds, one chooser per drama group, each created on
 * first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GeneratedCommon.Repository;
using OcCommon;
using OcCommon.Inventories;
using OcCommon.Randoms;

namespace BrateVo.DotRike.Game.Children
{
	public class HomeModel : ChildModelBase
	{
		MasterRepository Masters { get { return Parent.Masters; } }
		
		SyncRepository Repository { get { return Parent.Repository; } }

		public INotifyItemChangedItem<bool> HideAdBanner
		{
			get { return Repository.IsHideAdBanner; }
		}

		public IEnumerable<GiftMaster> OneTimeGifts
		{
			get
			{
				if(Masters.GiftSettingMaster.OneTimeGiftMasterIds == null) { return Enumerable.Empty<GiftMaster>(); }
				// Keeps a starting gift only if looking up its id among opened one-time gift ids
				// yields default(Id) and its ExpiredDate is still ahead of the local clock. The
				// filter runs lazily, each time the sequence is enumerated.
				return Masters.GiftSettingMaster.StartingGiftMaster.Where(x => Repository.OpenedOneTimeGiftIds.GetItem(new Identity(x.Id)) == default(Id) && DateTimeOffset.Now < x.ExpiredDate);
			}
		}
		/// <summary>
		/// The time written to dateTime is meant to be handed to OpenDailyGift. That way the stored
		/// opening time comes from the same network reading that passed this check.
		/// </summary>
		public bool TryGetDailyGift(out GiftMaster giftMaster, out DateTimeOffset dateTime)
		{
			dateTime = default(DateTimeOffset);
			giftMaster = Masters.GiftSettingMaster.DailyGiftMaster;
			if(giftMaster == null) { return false; }
			var ntp = new TimeService().GetNtpTime();
			// With no network time available, no daily gift is offered, so the device clock never
			// decides eligibility.
			if(ntp == null) { return false; }

			dateTime = ntp.Value;
			// Compares local calendar days only. An opening earlier the same local day returns
			// false, while any later day returns true whatever the hour.
			if(dateTime.LocalDateTime.Date <= Repository.OpenedDailyGiftDateTime.Item.LocalDateTime.Date) { return false; }
			return true;
		}
		public void OpenOneTimeGift(int giftMasterId)
		{
			// Opening an id already recorded is ignored, so items cannot be granted twice for the
			// same gift.
			if(Repository.OpenedOneTimeGiftIds.Items.Any(x => x.Value == giftMasterId)) { return; }
			var giftMaster = Masters.GetGift(giftMasterId);
			if(giftMaster == null) { return; }
			// The id is recorded before the items are added.
			Repository.ChangeImmediate(
				new SyncDifferenceItem("OpenedOneTimeGiftIds", InventoryItemChangedArg.Add(new Id(giftMasterId)))
			);
			Parent.ItemModel.AddStorehouseItems(giftMaster.Items);
		}
		public void OpenDailyGift(DateTimeOffset dateTime)
		{
			var dailyGiftMaster = Masters.GiftSettingMaster.DailyGiftMaster;
			if(dailyGiftMaster == null) { return; }
			Repository.ChangeImmediate(
				new SyncDifferenceItem("OpenedDailyGiftDateTime", InventoryItemChangedArg.Update(dateTime))
			);
			Parent.ItemModel.AddStorehouseItems(dailyGiftMaster.Items);
		}
		public void DebugUnopenedAllGifts()
		{
			var list = new List<SyncDifferenceItem>();
			foreach(var id in Repository.OpenedOneTimeGiftIds.Items)
			{
				list.Add(new SyncDifferenceItem("OpenedOneTimeGiftIds", InventoryItemChangedArg.Remove(id)));
			}
			// Resets the daily-gift time to default(DateTimeOffset), an earlier local day than any
			// network time, so TryGetDailyGift will offer the gift again.
			list.Add(new SyncDifferenceItem("OpenedDailyGiftDateTime", InventoryItemChangedArg.Update(default(DateTimeOffset))));
			Repository.ChangeImmediate(list.ToArray());
			Parent.SaveSyncResult();
		}

		/// <summary>レビューリクエスト表示判断</summary>
		public bool IsShowReviewRequest(DungeonMaster dungeonMaster)
		{
			if(Repository.IsReviewed.Item ?? false) { return false; }
			if(!(dungeonMaster.IsReviewRequest ?? false)) { return false; }
			// Only an achieved count of exactly 1 shows the request: a count of 1 shows it, while
			// 2 or more does not.
			return Parent.DungeonModel.GetAchievedCount(dungeonMaster.Id) == 1;
		}
		/// <summary>レビューリクエストに答えた</summary>
		public void SetReviewed()
		{
			Repository.ChangeImmediate(
				new SyncDifferenceItem("IsReviewed", InventoryItemChangedArg.Update<bool?>(true))
			);
			Parent.SaveSyncResult();
		}

		/// <summary>
		/// 称号を受取られるかどうか
		/// </summary>
		public bool CanAcquireTrophy()
		{
			if(IsAcquiredTrophy.Item ?? false) { return false; }
			foreach(var dungeon in Masters.Dungeons)
			{
				// One flagged dungeon achieved at least once is enough to make the trophy
				// available.
				if((dungeon.CanAcquireTrophy ?? false) && Parent.DungeonModel.GetAchievedCount(dungeon.Id) > 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// 称号を取得済みか
		/// </summary>
		public INotifyItemChangedItem<bool?> IsAcquiredTrophy
		{
			get { return Repository.IsAcquiredTrophy; }
		}

		/// <summary>
		/// 称号を受取る。
		/// </summary>
		public void SetAcquireTrophy()
		{
			Repository.ChangeImmediate(
				new SyncDifferenceItem("IsAcquiredTrophy", InventoryItemChangedArg.Update<bool?>(true))
			);
			Parent.SaveSyncResult();
		}

		public void DebugResetIsAcquiredTrophy()
		{
			Repository.ChangeImmediate(
				new SyncDifferenceItem("IsAcquiredTrophy", InventoryItemChangedArg.Update<bool?>(false))
			);
			Parent.SaveSyncResult();
		}

		/// <summary>晩餐ログ挑戦中フラグ</summary>
		public INotifyItemChangedItem<bool?> IsBoosting
		{
			get { return Repository.IsBoosting; }
		}
		/// <summary>晩餐ログ挑戦中を設定します</summary>
		public void SetBoost(bool value)
		{
			Repository.ChangeImmediate(
				new SyncDifferenceItem("IsBoosting", InventoryItemChangedArg.Update<bool?>(value))
			);
			Parent.SaveSyncResult();
		}

		/// <summary>ブーストアイテムを購入済みかどうか</summary>
		public bool IsPurchasedBoostItem
		{
			get { return Repository.PurchasedBoostItem.Item ?? false; }
		}
		/// <summary>ブーストアイテムを購入済みにする</summary>
		public void PurchasedBoostItem()
		{
			Repository.ChangeImmediate(new SyncDifferenceItem("PurchasedBoostItem", InventoryItemChangedArg.Update<bool?>(true)));
			Parent.SaveSyncResult();
		}

		public void DebugNotPurchasedBoostItem()
		{
			Repository.ChangeImmediate(new SyncDifferenceItem("PurchasedBoostItem", InventoryItemChangedArg.Update<bool?>(false)));
			Parent.SaveSyncResult();
		}

		/// <summary>広告無し購入済みに</summary>
		public void UnlockHideAdBanner()
		{
			Repository.ChangeImmediate(
				new SyncDifferenceItem("IsHideAdBanner", InventoryItemChangedArg.Update(true))
			);
			Parent.SaveSyncResult();
		}

		/// <summary>広告無し非購入に</summary>
		public void DebugLockHideAdBanner()
		{
			Repository.ChangeImmediate(
				new SyncDifferenceItem("IsHideAdBanner", InventoryItemChangedArg.Update(false))
			);
			Parent.SaveSyncResult();
		}

		/// <summary>オプションメニュー項目を取得する。</summary>
		public IEnumerable<OptionMenu> GetOptionMenuItems()
		{
			foreach(var item in Masters.OptionMenuSettingMaster.Items)
			{
				if(item.Discriminator == OptionMenuType.HideAdBanner)
				{
					if(HideAdBanner.Item) { continue; }
				}
				if(item.Discriminator == OptionMenuType.OpeningRead)
				{
					if(!Parent.DungeonModel.IsOpeningRead) { continue; }
				}
				if(item.Discriminator == OptionMenuType.EndingRead)
				{
					if(!Parent.DungeonModel.IsEndingRead) { continue; }
				}
				if (item.Discriminator == OptionMenuType.AdOverall)
				{
					continue;
				}
				yield return item;
			}
		}

		DramaMasterIdRandomChooser _hintDramaIdRandomChooser;
		DramaMasterIdRandomChooser _giftFromFairyDramaIdRandomChooser;
		DramaMasterIdRandomChooser _rancherDramaIdRandomChooser;

		/// <summary>
		/// Each chooser is built on the first call and kept, so its drama list is read from the
		/// masters only once.
		/// </summary>
		public int? NextHintDramaId()
		{
			if(_hintDramaIdRandomChooser == null)
			{
				_hintDramaIdRandomChooser = new DramaMasterIdRandomChooser(Masters.GetDrama(12));
			}
			return _hintDramaIdRandomChooser.Next();
		}
		
		public int? NextGiftFromFairyDramaId()
		{
			if (_giftFromFairyDramaIdRandomChooser == null)
			{
				_giftFromFairyDramaIdRandomChooser = new DramaMasterIdRandomChooser(Masters.GetDrama(13));
			}
			return _giftFromFairyDramaIdRandomChooser.Next();
		}

		public int? NextRancherDramaId()
		{
			if (_rancherDramaIdRandomChooser == null)
			{
				_rancherDramaIdRandomChooser = new DramaMasterIdRandomChooser(Masters.GetDrama(15));
			}
			return _rancherDramaIdRandomChooser.Next();
		}

		/// <summary>
		/// Hands out drama ids in shuffled rounds: each id is returned once before any repeats,
		/// then the order is reshuffled. With ids {4,7,9}, three calls return all three in some
		/// order, _index returns to 0, and a new order starts.
		/// </summary>
		class DramaMasterIdRandomChooser
		{
			int _index;
			int[] _dramaIds;

			public DramaMasterIdRandomChooser(DramaMaster dramaMaster)
			{
				// A missing master or an empty drama list leaves _dramaIds null, so Next always
				// returns null.
				if(dramaMaster == null) { return; }
				var dramaIds = dramaMaster.Dramas.EmptyIfNull().Select(x => x.Id).ToArray();
				if(dramaIds.Length > 0)
				{
					_dramaIds = dramaIds.InplaceShuffle(new XorshiftRandom());
				}
			}

			public int? Next()
			{
				if(_dramaIds == null) { return null; }

				var dramaId = _dramaIds[_index++];
				// The reset happens right after the last id is taken, so _index never reaches the
				// array length on the next read.
				if(_index == _dramaIds.Length)
				{
					_index = 0;
					_dramaIds.Shuffle(new XorshiftRandom());
				}
				return dramaId;
			}
		}

	}
}
