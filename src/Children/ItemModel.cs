using System.Collections.Generic;
using System.Linq;
using OcCommon.Inventories;
using BrateVo.DotRike.Utility;

namespace BrateVo.DotRike.Game.Children
{
    /// <summary>Gold, medals, the storehouse and the baggage; every change is saved at once.</summary>
    public class ItemModel : ChildModelBase
    {
        MasterRepository Masters => Parent.Masters;
        SyncRepository Repository => Parent.Repository;

        public INotifyItemChangedItem<int> Gold => Repository.Gold;
        public INotifyItemChangedItem<int> Medal => Repository.Medal;

        public void AddGold(int value) => Change(new SyncDifferenceItem(nameof(Repository.Gold), InventoryItemChangedArg.Update(Gold.Item + value)));

        public void AddMedal(int value) => Change(new SyncDifferenceItem(nameof(Repository.Medal), InventoryItemChangedArg.Update(Medal.Item + value)));

        public void ExtendStorehouseCapacity(int productMasterId)
        {
            var capacity = Repository.StorehouseCapacity.Item + Masters.GetProduct(productMasterId).GameSettingMasterStorehouse.ExtensionCapacity;
            Change(new SyncDifferenceItem(nameof(Repository.StorehouseCapacity), InventoryItemChangedArg.Update(capacity)));
        }

        /// <summary>Each reward becomes a new item in the storehouse, numbered after the largest item id.</summary>
        public void AddStorehouseItems(IEnumerable<RewardItem> rewards)
        {
            var id = GetMaxItemId();
            AddItems(nameof(Repository.StorehouseItems), rewards.Select(x => new Item(++id, x.ItemMasterId, x.Value, null)).ToArray());
        }

        public void AddBaggageItem(Item item) => AddItems(nameof(Repository.BaggageItems), item);

        /// <summary>The items are recorded as acquired in the gallery in the same change.</summary>
        void AddItems(string propertyName, params Item[] items)
        {
            var gallery = Parent.GalleryModel;
            var achievements = gallery.CreateGalleryAchievementItems(items.Select(x => x.ItemMasterId), true);
            Change(items.Select(x => new SyncDifferenceItem(propertyName, InventoryItemChangedArg.Add(x.With(Masters))))
                .Concat(gallery.GetGalleryAchievementSyncDifferenceItems(achievements))
                .ToArray());
        }

        /// <summary>0 when there is no item.</summary>
        public int GetMaxItemId() => AllItems.Select(x => x.Id).DefaultIfEmpty(0).Max();

        IEnumerable<Item> AllItems => Repository.StorehouseItems.Items.Concat(Repository.BaggageItems.Items);

        /// <summary>
        /// The item masters of the headgear the player owns, for any character: received as items or
        /// bought in a shop.
        /// </summary>
        public IEnumerable<ItemMaster> GetHeadgearItemsForAllCharacters() =>
            AllItems.Select(x => x.ItemMasterId)
                .Concat(Repository.PurchasedShopMasterIds.Items.SelectMany(x => Masters.GetShop(x.Value).GetRewardItems()).Select(x => x.ItemMasterId))
                .Select(Masters.GetItem).Where(x => x?.Type == ItemCategoryType.Headgear).Distinct();

        /// <summary>The character whose headgear the item is.</summary>
        public bool TryGetCharacterMaster(int itemMasterId, out CharacterMaster characterMaster)
        {
            characterMaster = Masters.GetCharacter(Masters.GetItem(itemMasterId)?.CharacterMasterId ?? 0);
            return characterMaster != null;
        }

        /// <summary>The items carried out of an interrupted run go into the baggage, the listed ones equipped.</summary>
        public void MovePlayerBaggageFromDungeonToHome(int[] equipmentIds, Item[] items)
        {
            foreach (var item in items)
            {
                item.IsEquipped = equipmentIds.Contains(item.Id);
            }
            Change(items.Select(x => new SyncDifferenceItem(nameof(Repository.BaggageItems), InventoryItemChangedArg.Add(x.With(Masters)))).ToArray());
        }

        void Change(params SyncDifferenceItem[] items)
        {
            Repository.ChangeImmediate(items);
            Parent.SaveSyncResult();
        }
    }
}
