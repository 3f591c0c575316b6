/*
 * Tracks the player's gallery records for enemies, items and equipment, plus favourite monsters
 * and claimed gallery gifts, by reading definitions from the master data and keeping progress in
 * the synced repository. Each write builds SyncDifferenceItem values named after a repository
 * inventory, applies them with Repository.ChangeImmediate, and usually then calls
 * Parent.SaveSyncResult. Incoming records are merged into stored ones by AddGalleryAchievements,
 * which may also pick new favourites in the same batch. Progress counts feed GetGalleryRewards,
 * and OpenGalleryReward marks a gift as opened and hands out its items. The Debug region changes
 * every record in bulk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrateVo.Bcl.Collections;
using GeneratedCommon.Dependency;
using BrateVo.DotRike.Game.Utilities;
using BrateVo.DotRike.Utility;
using OcCommon.Inventories;
using GeneratedCommon.Repository;

namespace BrateVo.DotRike.Game.Children
{
    /// <summary>
    /// Has no state of its own; all data is reached through Parent.
    /// </summary>
    public class GalleryModel : ChildModelBase
    {
        /// <summary>
        /// Masters supplies read-only definitions, and Repository holds the synced player state
        /// that every write goes through.
        /// </summary>
        MasterRepository Masters { get { return Parent.Masters; } }
        SyncRepository Repository { get { return Parent.Repository; } }
        public INotifyItemChangedInventory<GalleryAchievement> GalleryAchievements { get { return Repository.GalleryAchievements; } }
        /// <summary>
        /// Lazy projection of the opened gift ids to plain ints, re-read from the repository on
        /// each enumeration.
        /// </summary>
        public IEnumerable<int> OpenedGalleryGiftIds { get { return Repository.OpenedGalleryGiftIds.Items.Select(x => x.Value); } }
        /// <summary>
        /// Yields gallery master ids, not enemy master ids.
        /// </summary>
        public IEnumerable<int> FavoriteMonsters { get { return Repository.FavoriteMonsters.Items.Select(x => x.GalleryMasterId); } }

        /// <summary>
        /// Replaces the whole favourites list, because the difference item is a Reset, and saves at
        /// once; the ids are not deduplicated or capped here.
        /// </summary>
        public void UpdateFavoriteMonsters(IEnumerable<int> galleryMasterIds)
        {
            Repository.ChangeImmediate(CreateFavoriteMonstersSyncDifferenceItem(galleryMasterIds));
            Parent.SaveSyncResult();
        }

        SyncDifferenceItem CreateFavoriteMonstersSyncDifferenceItem(IEnumerable<int> galleryMasterIds)
        {
            // Each id is wrapped as a FavoriteMonster and linked to the master data before the
            // Reset item named FavoriteMonsters is built.
            var favoriteMonsters = galleryMasterIds.Select(x => new FavoriteMonster(x));
            favoriteMonsters.SetRepository(Masters);
            return new SyncDifferenceItem("FavoriteMonsters", InventoryItemChangedArg.Reset(favoriteMonsters));
        }

        public IEnumerable<GalleryMasterEnemy> GetTameEnemies(EnemyType type)
        {
            // Narrows the tamed non-boss records to one enemy type and casts their gallery master
            // to GalleryMasterEnemy.
            return GetAllTamedEnemies().Where(x => x.EnemyMaster.Type == type).Select(x => (GalleryMasterEnemy)x.GalleryMaster);
        }

        public IEnumerable<GalleryAchievementEnemy> GetAllTamedEnemies()
        {
            // Keeps only tamed records whose enemy is not a boss; GetTamedCount and the ranch
            // rewards rely on this filter.
            return GalleryAchievements.Items.OfType< GalleryAchievementEnemy>().Where(x => x.IsTamed == true && x.EnemyMaster.IsBoss == false);
        }

        public GalleryMasterEnemy FindGalleryMasterEnemy(int enemyMasterId)
        {
            // One gallery entry can cover several enemy master ids; the first entry listing the id
            // wins, and null means no entry covers it.
            return Masters.Gallerys.OfType<GalleryMasterEnemy>().FirstOrDefault(x => x.EnemyMasterIds.Contains(enemyMasterId));
        }

        public bool IsTamedEnemy(int enemyMasterId)
        {
            // Matches through the gallery entry's enemy id list, so any enemy sharing a tamed
            // entry counts; unlike GetAllTamedEnemies, bosses are not excluded.
            return GalleryAchievements.Items.OfType<GalleryAchievementEnemy>().Any(x => ((GalleryMasterEnemy)x.GalleryMaster).EnemyMasterIds.Contains(enemyMasterId) && x.IsTamed == true);
        }

        /// <summary>
        /// Gives the maximum gallery score: an enemy entry is worth 2 when the first enemy master
        /// in it drops crystals, and every other entry is worth 1. Example: a crystal enemy, a
        /// plain enemy and an item give 2+1+1=4.
        /// </summary>
        public int GetGalleryTotalCount()
        {
            var galleryMasters = Masters.Gallerys;
            var total = 0;
            foreach (var galleryMaster in galleryMasters)
            {
                if (galleryMaster.Discriminator == GalleryMasterType.Enemy)
                {
                    total += ((GalleryMasterEnemy)galleryMaster).EnemyMaster.First().IsDropCrystal ? 2 : 1;
                }
                else
                {
                    total += 1;
                }
            }

            return total;
        }

        /// <summary>
        /// Mirrors the total count for stored records: an enemy record scores 2 once
        /// CrystalDroppedCount is above zero, otherwise 1. Every other record scores 1 whether or
        /// not IsAcquired is set.
        /// </summary>
        public int GetGalleryCurrentCount()
        {
            var galleryAchievements = Repository.GalleryAchievements.Items;
            var total = 0;
            foreach (var galleryAchievement in galleryAchievements)
            {
                if (galleryAchievement.Discriminator == GalleryAchievementType.Enemy)
                {
                    total += ((GalleryAchievementEnemy)galleryAchievement).CrystalDroppedCount > 0 ? 2 : 1;
                }
                else
                {
                    total += 1;
                }
            }

            return total;
        }

        public int GetCanTameCount()
        {
            // Counts enemy entries whose first enemy master drops crystals, the same test the
            // total count uses.
            return Masters.Gallerys.OfType<GalleryMasterEnemy>().Count(x => x.EnemyMaster.First().IsDropCrystal);
        }

        public int GetTamedCount()
        {
            return GetAllTamedEnemies().Count();
        }

        /// <summary>
        /// Lazily yields gallery rewards whose threshold the current gallery score has reached,
        /// then ranch rewards whose threshold the tamed count has reached. Rewards whose gift id is
        /// already opened are skipped. Example: with score 5, a reward at 3 is yielded unless
        /// opened, and one at 10 is not.
        /// </summary>
        public IEnumerable<GalleryReward> GetGalleryRewards()
        {
            var currentGalleryCount = GetGalleryCurrentCount();
            foreach (var reward in Masters.GallerySettingMaster.GalleryRewards)
            {
                if (currentGalleryCount >= reward.Count)
                {
                    // A gift id that is absent from the opened set compares equal to default(Id),
                    // which is what marks the reward as unclaimed.
                    if (Repository.OpenedGalleryGiftIds.GetItem(reward.GiftMasterId.ToIdentity()) == default(Id))
                    {
                        yield return reward;
                    }
                }
            }
            // Computed only when enumeration reaches the ranch rewards, so it reflects the
            // repository at that moment.
            var currentTamedCount = GetAllTamedEnemies().Count();
            foreach (var reward in Masters.GallerySettingMaster.RanchRewards)
            {
                if (currentTamedCount >= reward.Count)
                {
                    if (Repository.OpenedGalleryGiftIds.GetItem(reward.GiftMasterId.ToIdentity()) == default(Id))
                    {
                        yield return reward;
                    }
                }
            }
        }

        public void OpenGalleryReward(int giftMasterId)
        {
            // Does nothing for a gift that is already opened or for a gift id missing from the
            // master data.
            var isOpened = Repository.OpenedGalleryGiftIds.Items.Any(x => x.Value == giftMasterId);
            if (isOpened)
            {
                return;
            }
            var gift = Masters.GetGift(giftMasterId);
            if (gift == null)
            {
                return;
            }
            // The gift is recorded as opened before any of its items are handed out.
            Repository.ChangeImmediate(new SyncDifferenceItem("OpenedGalleryGiftIds", InventoryItemChangedArg.Add(new Id(giftMasterId))));
            var itemList = new List<RewardItem>();
            var acquiredItemSyncDifferenceItem = new List<SyncDifferenceItem>();
            foreach (var reward in gift.Items)
            {
                // Title items become entries in AcquiredItemIds, and every other reward item goes
                // to the storehouse through ItemModel.
                if (reward.ItemMaster.Type == ItemCategoryType.Title)
                {
                    acquiredItemSyncDifferenceItem.Add(new SyncDifferenceItem("AcquiredItemIds", InventoryItemChangedArg.Add(new Id(reward.ItemMasterId))));
                }
                else
                {
                    itemList.Add(reward);
                }
            }
            if (itemList.Any())
            {
                Parent.ItemModel.AddStorehouseItems(itemList);
            }
            // All title entries are applied as one batch, and only this branch calls
            // SaveSyncResult in this method.
            if (acquiredItemSyncDifferenceItem.Any())
            {
                Repository.ChangeImmediate(acquiredItemSyncDifferenceItem.ToArray());
                Parent.SaveSyncResult();
            }
        }

        public GalleryAchievementEnemy CreateGalleryAchievementEnemy(int enemyMasterId, int killedCount = 0, int crystalDroppedCount = 0, bool isTamed = false)
        {
            // Resolves the gallery entry from the enemy id; returns null when no entry covers that
            // enemy.
            var galleryMaster = Masters.Gallerys.OfType<GalleryMasterEnemy>().FirstOrDefault(x => x.EnemyMasterIds.Contains(enemyMasterId));
            if (galleryMaster == null)
            {
                return null;
            }
            return CreateGalleryAchievementEnemy(galleryMaster.Id, enemyMasterId, killedCount, crystalDroppedCount, isTamed);
        }
        public GalleryAchievementEnemy CreateGalleryAchievementEnemy(int galleryMasterId, int enemyMasterId, int killedCount = 0, int crystalDroppedCount = 0, bool isTamed = false)
        {
            var galleryAchievementEnemy = new GalleryAchievementEnemy(galleryMasterId, enemyMasterId, killedCount, crystalDroppedCount, isTamed);
            // Linking the record to the master data lets its master lookups, such as EnemyMaster,
            // resolve.
            galleryAchievementEnemy.SetRepository(Masters);
            return galleryAchievementEnemy;
        }
        /// <summary>
        /// Item entries are searched before equipment entries, so an id listed in both resolves to
        /// the item entry; null if neither lists it.
        /// </summary>
        GalleryMaster GetGalleryMaster(int itemMasterId)
        {
            var galleryMasterItem = Masters.Gallerys.OfType<GalleryMasterItem>().FirstOrDefault(x => x.ItemMasterIds.Contains(itemMasterId));
            if (galleryMasterItem != null)
            {
                return galleryMasterItem;
            }
            var galleryMasterEquipment = Masters.Gallerys.OfType<GalleryMasterEquipment>().FirstOrDefault(x => x.ItemMasterIds.Contains(itemMasterId));
            if (galleryMasterEquipment != null)
            {
                return galleryMasterEquipment;
            }
            return null;
        }
        /// <summary>
        /// Lazy; ids with no gallery entry are skipped silently rather than yielded as null.
        /// </summary>
        internal IEnumerable<GalleryAchievement> CreateGalleryAchievementItems(IEnumerable<int> itemMasterIds, bool isAcquired = false)
        {
            foreach (var itemMasterId in itemMasterIds)
            {
                var galleryAchievementItem = CreateGalleryAchievementItem(itemMasterId, isAcquired);
                if (galleryAchievementItem != null)
                {
                    yield return galleryAchievementItem;
                }
            }
        }

        public GalleryAchievementItem CreateGalleryAchievementItem(int itemMasterId, bool isAcquired = false)
        {
            var galleryMaster = GetGalleryMaster(itemMasterId);
            if (galleryMaster == null)
            {
                return null;
            }
            return CreateGalleryAchievementItem(galleryMaster.Id, itemMasterId, isAcquired);
        }
        public GalleryAchievementItem CreateGalleryAchievementItem(int galleryMasterId, int itemMasterId, bool isAcquired = false)
        {
            var galleryAchievementItem = new GalleryAchievementItem(galleryMasterId, itemMasterId, isAcquired);
            galleryAchievementItem.SetRepository(Masters);
            return galleryAchievementItem;
        }
        public GalleryAchievementItem CreateGalleryAchievementItem(GalleryMaster galleryMaster, bool isAcquired = false)
        {
            // Any entry that is not of type Item is cast as Equipment.
            var itemMasterId = galleryMaster.Discriminator == GalleryMasterType.Item ? ((GalleryMasterItem)galleryMaster).ItemMasterId
                                                                                : ((GalleryMasterEquipment)galleryMaster).ItemMasterId;
            var galleryAchievementItem = new GalleryAchievementItem(galleryMaster.Id, itemMasterId, isAcquired);
            galleryAchievementItem.SetRepository(Masters);
            return galleryAchievementItem;
        }

        public void AddGalleryAchievements(IEnumerable<GalleryAchievement> galleryAchievement)
        {
            // Both iterators run only at ToArray, and Concat runs the merge iterator to completion
            // before the favourites iterator begins.
            var favoriteMonstersSyncDifferenceItem = GetFavoriteMonstersSyncDifferenceItem(galleryAchievement);
            var syncDifferenceItem = GetGalleryAchievementSyncDifferenceItems(galleryAchievement).Concat(favoriteMonstersSyncDifferenceItem).ToArray();
            // When nothing differs, nothing is written or saved.
            if (syncDifferenceItem.Any())
            {
                Repository.ChangeImmediate(syncDifferenceItem);
                Parent.SaveSyncResult();
            }
        }

        internal IEnumerable<SyncDifferenceItem> GetGalleryAchievementSyncDifferenceItems(IEnumerable<GalleryAchievement> galleryAchievement)
        {
            foreach (var achievement in galleryAchievement)
            {
                // Lookup is keyed by gallery master id, so kills of different enemy masters
                // sharing one entry merge into one record. It reads the repository, not earlier
                // elements of the same batch.
                var storedAchievement = GalleryAchievements.GetItem(achievement.GalleryMasterId.ToIdentity());
                if (storedAchievement != null)
                {
                    // Enemy records add counts and OR the tamed flag. Example: stored 3 kills, 0
                    // crystals, untamed plus incoming 2, 1, tamed gives 5, 1, tamed. An Update is
                    // yielded even if the incoming counts are zero, and the incoming record is
                    // assumed to be of the same type.
                    if (storedAchievement.Discriminator == GalleryAchievementType.Enemy)
                    {
                        ((GalleryAchievementEnemy)storedAchievement).KilledCount += ((GalleryAchievementEnemy)achievement).KilledCount;
                        ((GalleryAchievementEnemy)storedAchievement).CrystalDroppedCount += ((GalleryAchievementEnemy)achievement).CrystalDroppedCount;
                        ((GalleryAchievementEnemy)storedAchievement).IsTamed = (((GalleryAchievementEnemy)storedAchievement).IsTamed == true ||
                                                                                ((GalleryAchievementEnemy)achievement).IsTamed == true);
                        yield return new SyncDifferenceItem("GalleryAchievements", InventoryItemChangedArg.Update(storedAchievement));
                    }
                    else
                    {
                        // Item records produce an update only when the acquired flag differs;
                        // equal records produce nothing. Acquired stays set once it is.
                        if (((GalleryAchievementItem)storedAchievement).IsAcquired != ((GalleryAchievementItem)achievement).IsAcquired)
                        {
                            ((GalleryAchievementItem)storedAchievement).IsAcquired |= ((GalleryAchievementItem)achievement).IsAcquired;
                            yield return new SyncDifferenceItem("GalleryAchievements", InventoryItemChangedArg.Update(storedAchievement));
                        }
                    }
                }
                else
                {
                    // An unseen gallery id is added as given; two incoming records with the same
                    // new id both yield Add.
                    yield return new SyncDifferenceItem("GalleryAchievements", InventoryItemChangedArg.Add(achievement));
                }
            }
        }

        /// <summary>
        /// Auto-favourites an incoming tamed enemy only while the tamed count and
        /// favourites-plus-picks are both below FavoriteMaxCount and the id is not already chosen.
        /// The tamed count is taken once, before the loop. Example: cap 3, saved [10], tamed 1,
        /// incoming tamed 20, 10, 30 gives picks 20 and 30.
        /// </summary>
        IEnumerable<SyncDifferenceItem> GetFavoriteMonstersSyncDifferenceItem(IEnumerable<GalleryAchievement> galleryAchievement)
        {
            var favoriteMaxCount = Masters.GallerySettingMaster.FavoriteMaxCount;
            var favoriteMonsters = FavoriteMonsters.ToArray();
            var favoriteMonsterList = new List<int>();
            var currentTamedCount = GetAllTamedEnemies().Count();
            foreach (var enemy in galleryAchievement.OfType<GalleryAchievementEnemy>())
            {
                var currentFavoriteCount = favoriteMonsterList.Count() + favoriteMonsters.Length;
                if (enemy.IsTamed == true && currentTamedCount < favoriteMaxCount && currentFavoriteCount < favoriteMaxCount &&
                    !(favoriteMonsters.Contains(enemy.GalleryMasterId) || favoriteMonsterList.Contains(enemy.GalleryMasterId)))
                {
                    favoriteMonsterList.Add(enemy.GalleryMasterId);
                }
            }
            // With no picks, no difference item is produced and the saved favourites stay
            // untouched.
            if (!favoriteMonsterList.Any())
            {
                yield break;
            }
            // The difference item is a Reset, so it carries the saved favourites followed by this
            // batch's picks.
            yield return CreateFavoriteMonstersSyncDifferenceItem(favoriteMonsters.Concat(favoriteMonsterList));
        }

        #region Debug
        /// <summary>
        /// Walks every gallery entry. A missing record is created: enemies with one kill and the
        /// given tamed flag, items and equipment as acquired. An existing record is updated, and
        /// its tamed flag is only ever set, never cleared. The crystal increment happens after the
        /// difference item is added but before ChangeImmediate, and each call adds one more
        /// crystal.
        /// </summary>
        public void DebugUnlockAllEnemyAchievements(bool isUnlockCrystal, bool isTamed)
        {
            var syncDifferenceItems = new List<SyncDifferenceItem>();
            foreach (var gallery in Masters.Gallerys)
            {
                var galleryAchievement = GalleryAchievements.GetItem(gallery.Id.ToIdentity());
                if (galleryAchievement == null)
                {
                    switch (gallery.Discriminator)
                    {
                        case GalleryMasterType.Enemy:
                            // Uses the entry's single EnemyMasterId rather than its id list.
                            galleryAchievement = new GalleryAchievementEnemy(gallery.Id, ((GalleryMasterEnemy)gallery).EnemyMasterId, killedCount: 1, isTamed: isTamed);
                            break;
                        case GalleryMasterType.Item:
                            galleryAchievement = new GalleryAchievementItem(gallery.Id, ((GalleryMasterItem)gallery).ItemMasterId, isAcquired: true);
                            break;
                        case GalleryMasterType.Equipment:
                            galleryAchievement = new GalleryAchievementItem(gallery.Id, ((GalleryMasterEquipment)gallery).ItemMasterId, isAcquired: true);
                            break;
                    }
                    galleryAchievement.SetRepository(Masters);
                    syncDifferenceItems.Add(new SyncDifferenceItem("GalleryAchievements", InventoryItemChangedArg.Add(galleryAchievement)));
                }
                else
                {
                    if (gallery.Discriminator == GalleryMasterType.Enemy && isTamed)
                    {
                        ((GalleryAchievementEnemy)galleryAchievement).IsTamed = true;
                    }
                    syncDifferenceItems.Add(new SyncDifferenceItem("GalleryAchievements", InventoryItemChangedArg.Update(galleryAchievement)));
                }
                if (gallery.Discriminator == GalleryMasterType.Enemy && isUnlockCrystal)
                {
                    var enemy = (GalleryAchievementEnemy)galleryAchievement;
                    if (enemy.EnemyMaster.IsDropCrystal)
                    {
                        enemy.CrystalDroppedCount++;
                    }
                }
            }
            Repository.ChangeImmediate(syncDifferenceItems.ToArray());
            Parent.SaveSyncResult();
        }

        /// <summary>
        /// Removes every stored record, enemy and item alike, in one batch.
        /// </summary>
        public void DebugLockAllEnemyAchievements()
        {
            var syncDifferenceItems = new List<SyncDifferenceItem>();
            foreach (var galleryAchievement in GalleryAchievements.Items)
            {
                var syncDifferenceItem = new SyncDifferenceItem("GalleryAchievements", InventoryItemChangedArg.Remove(galleryAchievement));
                syncDifferenceItems.Add(syncDifferenceItem);
            }
            Repository.ChangeImmediate(syncDifferenceItems.ToArray());
            Parent.SaveSyncResult();
        }

        /// <summary>
        /// Clears the tamed flag on every enemy record; favourites are left as they are.
        /// </summary>
        public void DebugReleaseAllEnemies()
        {
            var syncDifferenceItems = new List<SyncDifferenceItem>();
            foreach (var galleryAchievement in GalleryAchievements.Items)
            {
                if (galleryAchievement.Discriminator == GalleryAchievementType.Enemy)
                {
                    ((GalleryAchievementEnemy)galleryAchievement).IsTamed = false;
                    var syncDifferenceItem = new SyncDifferenceItem("GalleryAchievements", InventoryItemChangedArg.Update(galleryAchievement));
                    syncDifferenceItems.Add(syncDifferenceItem);
                }
            }
            Repository.ChangeImmediate(syncDifferenceItems.ToArray());
            Parent.SaveSyncResult();
        }

        /// <summary>
        /// Adds the given seconds to the stored total and writes it as an Update, so a negative
        /// value lowers the total.
        /// </summary>
        public void AddTotalDungeonPlayTimeSeconds(int dungeonPlayTimeSeconds)
        {
            var totalDungeonPlayTimeSeconds = Repository.TotalDungeonPlayTimeSeconds.Item + dungeonPlayTimeSeconds;
            Repository.ChangeImmediate(new SyncDifferenceItem("TotalDungeonPlayTimeSeconds", InventoryItemChangedArg.Update(totalDungeonPlayTimeSeconds)));
            Parent.SaveSyncResult();
        }
        #endregion
    }
}
