/*
 * The saved snapshot of player progress that the sync repository is written to and read from.
 * SetRepository hands the master repository to the records in it that read masters: the current
 * expedition, the baggage and storehouse items, the gallery achievements and the favourite
 * monsters.
 */
using System;
using System.Linq;
using GeneratedCommon.Dependency;
using OcCommon.Inventories;
using BrateVo.DotRike.Game;

namespace BrateVo.DotRike.DataModels
{
    /// <summary>
    /// The saved snapshot of the sync repository: one property per repository property, of the same
    /// name (inventories as arrays), plus the data version.
    /// </summary>
    public class SyncResult : IRepositoryDependent<MasterRepository>
    {
        public int DataVersion { get; set; }

        public int Gold { get; set; }
        public int Medal { get; set; }
        public int StorehouseCapacity { get; set; }
        public int TotalDungeonPlayTimeSeconds { get; set; }
        public int ExpeditionTicket { get; set; }
        /// <summary>
        /// The nullable fields can be null, while the others always hold a value, at least their
        /// type's default.
        /// </summary>
        public int? PurchasedExpeditionTicket { get; set; }
        public int ExpeditionNetworkFailedCount { get; set; }
        public int ExpeditionValidationSuccessCount { get; set; }
        public int? LatestSelectedCharacterId { get; set; }
        public bool IsHideAdBanner { get; set; }
        public bool IsDungeonSalvation { get; set; }
        public bool IsOpeningRead { get; set; }
        public bool IsEndingRead { get; set; }
        public bool IsAchievedTimeAttack { get; set; }
        public bool IsAcquiredBread { get; set; }
        public bool? IsReviewed { get; set; }
        public bool? IsAcquiredTrophy { get; set; }
        public bool? IsBoosting { get; set; }
        public bool? PurchasedBoostItem { get; set; }
        public DateTimeOffset OpenedDailyGiftDateTime { get; set; }
        public CurrentExpedition CurrentExpedition { get; set; }
        public ExpeditionCompleteInstantlyLog ExpeditionCompleteInstantlyLog { get; set; }
        /// <summary>
        /// These arrays hold ids wrapped in Id. ItemModel, for one, reads PurchasedShopMasterIds
        /// through each Id's Value as a shop master id.
        /// </summary>
        public Id[] OpenedOneTimeGiftIds { get; set; }
        public Id[] UnlockedCharacterIds { get; set; }
        public Id[] PurchasedShopMasterIds { get; set; }
        public Id[] ShopLineupIds { get; set; }
        public Id[] DungeonLineupIds { get; set; }
        public Id[] OpenedGalleryGiftIds { get; set; }
        public Id[] OpenedDungeonRewardGiftIds { get; set; }
        public Id[] AcquiredItemIds { get; set; }
        public ReadTips[] ReadTips { get; set; }
        public ReadDrama[] ReadDramas { get; set; }
        /// <summary>
        /// ItemModel treats the ids of both item arrays as one range and numbers new storehouse
        /// items after the largest of them, starting at 1 when both arrays are empty.
        /// </summary>
        public Item[] BaggageItems { get; set; }
        public Item[] StorehouseItems { get; set; }
        public ActionRecordDungeon[] DungeonRecords { get; set; }
        public ActionRecordExpedition[] ExpeditionRecords { get; set; }
        public AdWatchedDateTime[] AdWatchedDateTimes { get; set; }
        public GalleryAchievement[] GalleryAchievements { get; set; }
        public FavoriteMonster[] FavoriteMonsters { get; set; }

        /// <summary>Links the records that read masters.</summary>
        public void SetRepository(MasterRepository repository)
        {
            // Any of these may be null in a snapshot. A null expedition is skipped, and each null
            // array is replaced by an empty one so the sequence calls still run. Baggage and
            // storehouse items are concatenated so both get the repository in one call.
            CurrentExpedition?.SetRepository(repository);
            (BaggageItems ?? new Item[0]).Concat(StorehouseItems ?? new Item[0]).SetRepository(repository);
            (GalleryAchievements ?? new GalleryAchievement[0]).SetRepository(repository);
            (FavoriteMonsters ?? new FavoriteMonster[0]).SetRepository(repository);
        }
    }
}
