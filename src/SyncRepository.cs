/*
 * Keeps the player's live progress as change-notifying values and keyed inventories, and copies it
 * to and from SyncResult by reflection. Property looks up a property of this class by name and
 * casts it to INotifyItemChanged; ChangeImmediate, Reset and ToSyncResult all go through it. Reset
 * and ToSyncResult walk every SyncResult property except DataVersion, so each of those names must
 * exist here with a compatible value type. DataVersion is a plain int kept beside them and changed
 * only by SetVersion and Reset.
 */
using System;
using OcCommon.Inventories;
using BrateVo.DotRike.DataModels;

namespace BrateVo.DotRike.Game
{
    /// <summary>
    /// The player's progress: one notifying item or inventory per property. Changes are applied by
    /// property name through ChangeImmediate; SyncResult holds the same properties for saving.
    /// </summary>
    public class SyncRepository
    {
        /// <summary>
        /// This is not an INotifyItemChanged, so passing its name to ChangeImmediate fails the cast
        /// in Property.
        /// </summary>
        public int DataVersion { get; private set; }

        public INotifyItemChangedItem<int> Gold { get; } = new NotifyItemChangedItem<int>();
        public INotifyItemChangedItem<int> Medal { get; } = new NotifyItemChangedItem<int>();
        public INotifyItemChangedItem<int> StorehouseCapacity { get; } = new NotifyItemChangedItem<int>();
        public INotifyItemChangedItem<int> TotalDungeonPlayTimeSeconds { get; } = new NotifyItemChangedItem<int>();
        public INotifyItemChangedItem<int> ExpeditionTicket { get; } = new NotifyItemChangedItem<int>();
        public INotifyItemChangedItem<int?> PurchasedExpeditionTicket { get; } = new NotifyItemChangedItem<int?>();
        public INotifyItemChangedItem<int> ExpeditionNetworkFailedCount { get; } = new NotifyItemChangedItem<int>();
        public INotifyItemChangedItem<int> ExpeditionValidationSuccessCount { get; } = new NotifyItemChangedItem<int>();
        public INotifyItemChangedItem<int?> LatestSelectedCharacterId { get; } = new NotifyItemChangedItem<int?>();
        public INotifyItemChangedItem<bool> IsHideAdBanner { get; } = new NotifyItemChangedItem<bool>();
        public INotifyItemChangedItem<bool> IsDungeonSalvation { get; } = new NotifyItemChangedItem<bool>();
        public INotifyItemChangedItem<bool> IsOpeningRead { get; } = new NotifyItemChangedItem<bool>();
        public INotifyItemChangedItem<bool> IsEndingRead { get; } = new NotifyItemChangedItem<bool>();
        public INotifyItemChangedItem<bool> IsAchievedTimeAttack { get; } = new NotifyItemChangedItem<bool>();
        public INotifyItemChangedItem<bool> IsAcquiredBread { get; } = new NotifyItemChangedItem<bool>();
        public INotifyItemChangedItem<bool?> IsReviewed { get; } = new NotifyItemChangedItem<bool?>();
        public INotifyItemChangedItem<bool?> IsAcquiredTrophy { get; } = new NotifyItemChangedItem<bool?>();
        public INotifyItemChangedItem<bool?> IsBoosting { get; } = new NotifyItemChangedItem<bool?>();
        public INotifyItemChangedItem<bool?> PurchasedBoostItem { get; } = new NotifyItemChangedItem<bool?>();
        public INotifyItemChangedItem<DateTimeOffset> OpenedDailyGiftDateTime { get; } = new NotifyItemChangedItem<DateTimeOffset>();
        public INotifyItemChangedItem<CurrentExpedition> CurrentExpedition { get; } = new NotifyItemChangedItem<CurrentExpedition>();
        public INotifyItemChangedItem<ExpeditionCompleteInstantlyLog> ExpeditionCompleteInstantlyLog { get; } = new NotifyItemChangedItem<ExpeditionCompleteInstantlyLog>();

        /// <summary>
        /// Each inventory gets a key selector: Id entries use Value, records use their master or
        /// gallery id, and items use Item.Id.
        /// </summary>
        public INotifyItemChangedInventory<Id> OpenedOneTimeGiftIds { get; } = new NotifyItemChangedInventory<Id>(x => x.Value);
        public INotifyItemChangedInventory<Id> UnlockedCharacterIds { get; } = new NotifyItemChangedInventory<Id>(x => x.Value);
        public INotifyItemChangedInventory<Id> PurchasedShopMasterIds { get; } = new NotifyItemChangedInventory<Id>(x => x.Value);
        public INotifyItemChangedInventory<Id> ShopLineupIds { get; } = new NotifyItemChangedInventory<Id>(x => x.Value);
        public INotifyItemChangedInventory<Id> DungeonLineupIds { get; } = new NotifyItemChangedInventory<Id>(x => x.Value);
        public INotifyItemChangedInventory<Id> OpenedGalleryGiftIds { get; } = new NotifyItemChangedInventory<Id>(x => x.Value);
        public INotifyItemChangedInventory<Id> OpenedDungeonRewardGiftIds { get; } = new NotifyItemChangedInventory<Id>(x => x.Value);
        public INotifyItemChangedInventory<Id> AcquiredItemIds { get; } = new NotifyItemChangedInventory<Id>(x => x.Value);
        public INotifyItemChangedInventory<ReadTips> ReadTips { get; } = new NotifyItemChangedInventory<ReadTips>(x => x.Id);
        public INotifyItemChangedInventory<ReadDrama> ReadDramas { get; } = new NotifyItemChangedInventory<ReadDrama>(x => x.Id);
        public INotifyItemChangedInventory<Item> BaggageItems { get; } = new NotifyItemChangedInventory<Item>(x => x.Id);
        public INotifyItemChangedInventory<Item> StorehouseItems { get; } = new NotifyItemChangedInventory<Item>(x => x.Id);
        public INotifyItemChangedInventory<ActionRecordDungeon> DungeonRecords { get; } = new NotifyItemChangedInventory<ActionRecordDungeon>(x => x.MasterId);
        public INotifyItemChangedInventory<ActionRecordExpedition> ExpeditionRecords { get; } = new NotifyItemChangedInventory<ActionRecordExpedition>(x => x.MasterId);
        /// <summary>
        /// Unlike the others, this inventory uses the whole value as its key.
        /// </summary>
        public INotifyItemChangedInventory<AdWatchedDateTime> AdWatchedDateTimes { get; } = new NotifyItemChangedInventory<AdWatchedDateTime>(x => x);
        /// <summary>
        /// Enemy and item achievements share this inventory and are both keyed by GalleryMasterId.
        /// </summary>
        public INotifyItemChangedInventory<GalleryAchievement> GalleryAchievements { get; } = new NotifyItemChangedInventory<GalleryAchievement>(x => x.GalleryMasterId);
        public INotifyItemChangedInventory<FavoriteMonster> FavoriteMonsters { get; } = new NotifyItemChangedInventory<FavoriteMonster>(x => x.GalleryMasterId);

        /// <summary>
        /// An unknown name makes GetProperty return null, and GetValue then throws a
        /// NullReferenceException. A property that is not INotifyItemChanged makes the cast throw
        /// an InvalidCastException. Only public properties are found.
        /// </summary>
        INotifyItemChanged Property(string name) => (INotifyItemChanged)GetType().GetProperty(name).GetValue(this);

        /// <summary>Applies each change, in order, to the property it names.</summary>
        public void ChangeImmediate(params SyncDifferenceItem[] items)
        {
            // Changes are applied one at a time with no rollback. If one throws, the earlier ones
            // stay applied and the later ones are skipped.
            foreach (var item in items)
            {
                Property(item.PropertyName).Apply(item.Arg);
            }
        }

        public void SetVersion(int version)
        {
            DataVersion = version;
        }

        public void Reset(SyncResult result)
        {
            foreach (var property in typeof(SyncResult).GetProperties())
            {
                // A SyncResult property with no same-named property here throws. The properties
                // already set stay replaced, and DataVersion stays unchanged.
                if (property.Name != nameof(SyncResult.DataVersion)) Property(property.Name).Value = property.GetValue(result);
            }
            // The version is set last, so it moves only once every property has been reset.
            DataVersion = result.DataVersion;
        }

        public SyncResult ToSyncResult()
        {
            // DataVersion is copied here because the loop below skips it.
            var result = new SyncResult { DataVersion = DataVersion };
            foreach (var property in typeof(SyncResult).GetProperties())
            {
                // Properties here with no counterpart on SyncResult are not copied. A new progress
                // property must also be added to SyncResult with the same name to be saved.
                if (property.Name != nameof(SyncResult.DataVersion)) property.SetValue(result, Property(property.Name).Value);
            }
            return result;
        }
    }
}
