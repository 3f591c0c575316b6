/*
 * Save-data records for items, dungeon and expedition progress, gallery entries and run results.
 * Get-only properties are filled through public constructors, which System.Text.Json binds by
 * matching parameter names to property names. Types implementing
 * IRepositoryDependent<MasterRepository> keep a master id in the JSON and a [JsonIgnore] master
 * reference that stays null until SetRepository looks it up. GalleryAchievement is read
 * polymorphically from a "Discriminator" string.
 */
using System;
using System.Text.Json.Serialization;
using GeneratedCommon.Dependency;
using BrateVo.DotRike.Game;

namespace BrateVo.DotRike
{
    /// <summary>
    /// Only IsEquipped can change after construction. Value, ability and curse are fixed, so
    /// changing any of them means building a new Item.
    /// </summary>
    public class Item : IRepositoryDependent<MasterRepository>
    {
        /// <summary>
        /// Parameter names must keep matching the property names, since the deserializer binds the
        /// get-only properties through them. Renaming one breaks deserialization.
        /// </summary>
        public Item(int id, int itemMasterId, int value, ItemAbility ability, bool isCursed = false)
        {
            Id = id;
            ItemMasterId = itemMasterId;
            Value = value;
            Ability = ability;
            IsCursed = isCursed;
        }

        public int Id { get; }
        public int ItemMasterId { get; }
        public int Value { get; }
        public ItemAbility Ability { get; }
        public bool IsCursed { get; }
        public bool IsEquipped { get; set; }
        [JsonIgnore] public ItemMaster ItemMaster { get; private set; }

        /// <summary>
        /// Looks the master up by ItemMasterId. It has to run after construction or loading, before
        /// ItemMaster is read.
        /// </summary>
        public void SetRepository(MasterRepository repository) => ItemMaster = repository.GetItem(ItemMasterId);
    }

    public class ItemAbility
    {
        public ItemAbility(int abilityId)
        {
            AbilityId = abilityId;
        }

        public int AbilityId { get; }
    }

    public static class ItemExtensions
    {
        /// <summary>
        /// Returns the same item it was given, so a new or loaded item can be resolved inline, e.g.
        /// new Item(...).With(masters).
        /// </summary>
        public static Item With(this Item item, MasterRepository repository)
        {
            item.SetRepository(repository);
            return item;
        }
    }

    /// <summary>
    /// This is a flags enum, so new members need their own bit values, such as 2 and 4, to combine
    /// with AttackOnce.
    /// </summary>
    [Flags]
    public enum SealType
    {
        AttackOnce = 1,
    }

    public class ActionRecordDungeon
    {
        public ActionRecordDungeon(int masterId, int achievedCount, bool unlocked, int specialAchievedCount, int specialAchievedCountFromCheckpoint,
            int failCount, int totalPlayCount, int completedFloorNumber, SealType? @sealed)
        {
            MasterId = masterId;
            AchievedCount = achievedCount;
            Unlocked = unlocked;
            SpecialAchievedCount = specialAchievedCount;
            SpecialAchievedCountFromCheckpoint = specialAchievedCountFromCheckpoint;
            FailCount = failCount;
            TotalPlayCount = totalPlayCount;
            CompletedFloorNumber = completedFloorNumber;
            Sealed = @sealed;
        }

        public int MasterId { get; }
        public int AchievedCount { get; set; }
        public bool Unlocked { get; set; }
        public int SpecialAchievedCount { get; set; }
        public int SpecialAchievedCountFromCheckpoint { get; set; }
        public int FailCount { get; set; }
        public int TotalPlayCount { get; set; }
        public int CompletedFloorNumber { get; set; }
        public SealType? Sealed { get; set; }
    }

    public class ActionRecordExpedition
    {
        public ActionRecordExpedition(int masterId, int achievedCount, bool unlocked)
        {
            MasterId = masterId;
            AchievedCount = achievedCount;
            Unlocked = unlocked;
        }

        public int MasterId { get; }
        public int AchievedCount { get; set; }
        public bool Unlocked { get; set; }
    }

    public enum GalleryAchievementType
    {
        Enemy,
        Item,
    }

    [JsonPolymorphic(TypeDiscriminatorPropertyName = "Discriminator")]
    [JsonDerivedType(typeof(GalleryAchievementEnemy), nameof(GalleryAchievementType.Enemy))]
    [JsonDerivedType(typeof(GalleryAchievementItem), nameof(GalleryAchievementType.Item))]
    public abstract class GalleryAchievement : IRepositoryDependent<MasterRepository>
    {
        /// <summary>
        /// The discriminator argument is not bound from JSON. Each subclass passes its own type,
        /// which keeps Discriminator in step with the string that chose the subclass.
        /// </summary>
        protected GalleryAchievement(GalleryAchievementType discriminator, int galleryMasterId)
        {
            Discriminator = discriminator;
            GalleryMasterId = galleryMasterId;
        }

        [JsonIgnore] public GalleryAchievementType Discriminator { get; }
        public int GalleryMasterId { get; }
        [JsonIgnore] public GalleryMaster GalleryMaster { get; private set; }

        public virtual void SetRepository(MasterRepository repository) => GalleryMaster = repository.GetGallery(GalleryMasterId);
    }

    public class GalleryAchievementEnemy : GalleryAchievement
    {
        /// <summary>
        /// Only the two ids are required; a new entry starts with zero counts and IsTamed null.
        /// </summary>
        public GalleryAchievementEnemy(int galleryMasterId, int enemyMasterId, int killedCount = 0, int crystalDroppedCount = 0, bool? isTamed = null)
            : base(GalleryAchievementType.Enemy, galleryMasterId)
        {
            EnemyMasterId = enemyMasterId;
            KilledCount = killedCount;
            CrystalDroppedCount = crystalDroppedCount;
            IsTamed = isTamed;
        }

        public int EnemyMasterId { get; }
        public int KilledCount { get; set; }
        public int CrystalDroppedCount { get; set; }
        public bool? IsTamed { get; set; }
        [JsonIgnore] public EnemyMaster EnemyMaster { get; private set; }

        /// <summary>
        /// Resolves the gallery entry through the base first, then the enemy.
        /// GalleryAchievementItem has no override, so for it only GalleryMaster is resolved.
        /// </summary>
        public override void SetRepository(MasterRepository repository)
        {
            base.SetRepository(repository);
            EnemyMaster = repository.GetEnemy(EnemyMasterId);
        }
    }

    public class GalleryAchievementItem : GalleryAchievement
    {
        public GalleryAchievementItem(int galleryMasterId, int itemMasterId, bool isAcquired)
            : base(GalleryAchievementType.Item, galleryMasterId)
        {
            ItemMasterId = itemMasterId;
            IsAcquired = isAcquired;
        }

        public int ItemMasterId { get; }
        public bool IsAcquired { get; set; }
    }

    public class FavoriteMonster : IRepositoryDependent<MasterRepository>
    {
        public FavoriteMonster(int galleryMasterId)
        {
            GalleryMasterId = galleryMasterId;
        }

        public int GalleryMasterId { get; }
        [JsonIgnore] public GalleryMaster GalleryMaster { get; private set; }

        public void SetRepository(MasterRepository repository) => GalleryMaster = repository.GetGallery(GalleryMasterId);
    }

    public class ExpeditionCharacter
    {
        public ExpeditionCharacter(int characterMasterId)
        {
            CharacterMasterId = characterMasterId;
        }

        public int CharacterMasterId { get; }
    }

    public class CurrentExpedition : IRepositoryDependent<MasterRepository>
    {
        public CurrentExpedition(ExpeditionCharacter character, int expeditionMasterId, DateTimeOffset startedAt)
        {
            Character = character;
            ExpeditionMasterId = expeditionMasterId;
            StartedAt = startedAt;
        }

        public ExpeditionCharacter Character { get; }
        public int ExpeditionMasterId { get; }
        public DateTimeOffset StartedAt { get; }
        [JsonIgnore] public ExpeditionMaster ExpeditionMaster { get; private set; }

        public void SetRepository(MasterRepository repository) => ExpeditionMaster = repository.GetExpedition(ExpeditionMasterId);
    }

    public class ExpeditionCompleteInstantlyLog
    {
        public ExpeditionCompleteInstantlyLog(DateTimeOffset dateTime, int count)
        {
            DateTime = dateTime;
            Count = count;
        }

        public DateTimeOffset DateTime { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Unlike the other records, it holds the ExpeditionMaster object itself, with no id and no
    /// SetRepository, so it is complete as soon as it is built.
    /// </summary>
    public class ExpeditionResult
    {
        public ExpeditionResult(Item item, int? dramaMasterId, ExpeditionCharacter character, ExpeditionMaster expeditionMaster)
        {
            Item = item;
            DramaMasterId = dramaMasterId;
            Character = character;
            ExpeditionMaster = expeditionMaster;
        }

        public Item Item { get; }
        public int? DramaMasterId { get; }
        public ExpeditionCharacter Character { get; }
        public ExpeditionMaster ExpeditionMaster { get; }
    }

    /// <summary>The outcome of one dungeon run, made by the dungeon screen.</summary>
    public class AdventureResult
    {
        public int DungeonMasterId { get; set; }
        /// <summary>
        /// Not serialized, so a result read back from storage has no DungeonMaster until code sets
        /// it from DungeonMasterId.
        /// </summary>
        [JsonIgnore] public DungeonMaster DungeonMaster { get; set; }
        public int CharacterMasterId { get; set; }
        public int Gold { get; set; }
        public int CompletedFloorNumber { get; set; }
        public bool IsSkinDiving { get; set; }
        public bool IsBoosted { get; set; }
        public bool IsStartFromCheckpoint { get; set; }
        public SealType? Sealed { get; set; }
        /// <summary>
        /// RankingStorage.Add deletes the replay named by this prefix when the result falls out of
        /// the ranking. It skips results whose prefix is null.
        /// </summary>
        public string ReplayDataFileNamePrefix { get; set; }
    }

    public enum DungeonResultType
    {
        Result,
        RetryResult,
        Abort,
    }

    /// <summary>
    /// RetryResult and Abort both give false.
    /// </summary>
    public static class DungeonResultTypeExtensions
    {
        /// <summary>Only a plain result counts for the ranking.</summary>
        public static bool IsNormalResult(this DungeonResultType type) => type == DungeonResultType.Result;
    }

    public enum DungeonAchievementType
    {
        Common,
        Specific,
        Specific2,
        TimeAttackClear,
    }
}
