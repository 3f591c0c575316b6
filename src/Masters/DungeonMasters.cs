/*
 * Dungeon and character master shapes, as read from the JSON master tables with System.Text.Json.
 * Unlock conditions are polymorphic, and a Discriminator property in the JSON picks their concrete
 * type. Properties marked JsonIgnore are never read from the tables: the GiftMaster links are
 * filled in by MasterRepository, and the type checks are computed from DungeonType.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrateVo.DotRike
{
    public enum DungeonType
    {
        /// <summary>
        /// With no explicit values Tutorial is 0, so a dungeon whose DungeonType is never set reads
        /// as Tutorial.
        /// </summary>
        Tutorial,
        Simple,
        TimeAttack,
        BossRush,
        Puzzle,
    }

    public class DungeonMaster
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public DungeonType DungeonType { get; set; }
        public UnlockCondition UnlockCondition { get; set; }
        public Checkpoint Checkpoint { get; set; }
        public bool IsOneTime { get; set; }
        /// <summary>
        /// These nullable flags stay null when the table leaves them out.
        /// </summary>
        public bool? IsPlayEnding { get; set; }
        public bool? IsReviewRequest { get; set; }
        public bool? CanAcquireTrophy { get; set; }
        public int FloorCount { get; set; }
        public DungeonReward[] DungeonRewards { get; set; }

        [JsonIgnore] public bool IsPuzzle => DungeonType == DungeonType.Puzzle;
        /// <summary>
        /// A normal dungeon is the Simple type; the example picks the first of these as the dungeon
        /// for its run.
        /// </summary>
        [JsonIgnore] public bool IsNormal => DungeonType == DungeonType.Simple;
        [JsonIgnore] public bool IsTimeAttack => DungeonType == DungeonType.TimeAttack;
        [JsonIgnore] public bool IsBossRush => DungeonType == DungeonType.BossRush;

        // State of the player's progress, set on the shared master when the dungeon list is read.
        [JsonIgnore] public Dictionary<DungeonAchievementType, bool> Achievement { get; set; }
        [JsonIgnore] public bool IsUnlocked { get; set; }
        [JsonIgnore] public bool IsNew { get; set; }
    }

    public class Checkpoint
    {
        public int FloorNumber { get; set; }
    }

    public class DungeonReward
    {
        /// <summary>Null: the last floor.</summary>
        public int? FloorNumber { get; set; }
        /// <summary>Null: the gift depends on the character (GiftForEachCharacters).</summary>
        public int? GiftMasterId { get; set; }
        public GiftForEachCharacter[] GiftForEachCharacters { get; set; }
        /// <summary>
        /// Set by MasterRepository's linking; null when GiftMasterId is null or names no gift.
        /// </summary>
        [JsonIgnore] public GiftMaster GiftMaster { get; set; }
    }

    public class GiftForEachCharacter
    {
        public int CharacterMasterId { get; set; }
        public int GiftMasterId { get; set; }
        /// <summary>
        /// Linked the same way from GiftMasterId.
        /// </summary>
        [JsonIgnore] public GiftMaster GiftMaster { get; set; }
    }

    public enum UnlockConditionType
    {
        Dungeon,
        Expedition,
    }

    /// <summary>
    /// The JSON Discriminator value is the enum member's name, such as "Dungeon" or "Expedition".
    /// The C# Discriminator property is not serialized; each derived type's constructor fixes it.
    /// </summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "Discriminator")]
    [JsonDerivedType(typeof(UnlockConditionDungeon), nameof(UnlockConditionType.Dungeon))]
    [JsonDerivedType(typeof(UnlockConditionExpedition), nameof(UnlockConditionType.Expedition))]
    public abstract class UnlockCondition
    {
        protected UnlockCondition(UnlockConditionType discriminator)
        {
            Discriminator = discriminator;
        }

        [JsonIgnore] public UnlockConditionType Discriminator { get; }
    }

    /// <summary>Met when the dungeon has been cleared Count times.</summary>
    public class UnlockConditionDungeon : UnlockCondition
    {
        public UnlockConditionDungeon() : base(UnlockConditionType.Dungeon) { }

        public int DungeonMasterId { get; set; }
        public int Count { get; set; }
    }

    /// <summary>Met when the expedition has been completed Count times.</summary>
    public class UnlockConditionExpedition : UnlockCondition
    {
        public UnlockConditionExpedition() : base(UnlockConditionType.Expedition) { }

        public int ExpeditionMasterId { get; set; }
        public int Count { get; set; }
    }

    public class CharacterMaster
    {
        public int Id { get; set; }
        /// <summary>
        /// Uses the same polymorphic UnlockCondition as dungeons.
        /// </summary>
        public UnlockCondition UnlockCondition { get; set; }
        public int ItemMaxCount { get; set; }
    }
}
