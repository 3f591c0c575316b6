/*
 * Enemy and gallery master shapes read from the JSON master tables, plus the gallery's reward
 * settings. A gallery entry is one of three types, chosen by the JSON Discriminator.
 * MasterRepository fills the enemy entries' EnemyMaster array after reading, and each entry's
 * single-id property is the first id in its list.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace BrateVo.DotRike
{
    public enum EnemyType
    {
        Beast,
        Undead,
        Dragon,
    }

    public class EnemyMaster
    {
        public int Id { get; set; }
        public EnemyType Type { get; set; }
        public bool IsBoss { get; set; }
        public bool IsDropCrystal { get; set; }
    }

    public enum GalleryMasterType
    {
        Enemy,
        Item,
        Equipment,
    }

    /// <summary>
    /// The JSON Discriminator value is the GalleryMasterType member's name; each derived type's
    /// constructor fixes the C# property.
    /// </summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "Discriminator")]
    [JsonDerivedType(typeof(GalleryMasterEnemy), nameof(GalleryMasterType.Enemy))]
    [JsonDerivedType(typeof(GalleryMasterItem), nameof(GalleryMasterType.Item))]
    [JsonDerivedType(typeof(GalleryMasterEquipment), nameof(GalleryMasterType.Equipment))]
    public abstract class GalleryMaster
    {
        protected GalleryMaster(GalleryMasterType discriminator)
        {
            Discriminator = discriminator;
        }

        public int Id { get; set; }
        [JsonIgnore] public GalleryMasterType Discriminator { get; }
    }

    public class GalleryMasterEnemy : GalleryMaster
    {
        public GalleryMasterEnemy() : base(GalleryMasterType.Enemy) { }

        public int[] EnemyMasterIds { get; set; }
        /// <summary>The entry's first enemy.</summary>
        [JsonIgnore] public int EnemyMasterId => EnemyMasterIds.First();
        /// <summary>The masters of EnemyMasterIds.</summary>
        [JsonIgnore] public EnemyMaster[] EnemyMaster { get; set; }
    }

    public class GalleryMasterItem : GalleryMaster
    {
        public GalleryMasterItem() : base(GalleryMasterType.Item) { }

        public int[] ItemMasterIds { get; set; }
        /// <summary>
        /// ItemMasterId, like EnemyMasterId, needs a non-empty list, since First throws on an empty
        /// one.
        /// </summary>
        [JsonIgnore] public int ItemMasterId => ItemMasterIds.First();
    }

    public class GalleryMasterEquipment : GalleryMaster
    {
        public GalleryMasterEquipment() : base(GalleryMasterType.Equipment) { }

        public int[] ItemMasterIds { get; set; }
        [JsonIgnore] public int ItemMasterId => ItemMasterIds.First();
    }

    public class GalleryReward
    {
        /// <summary>The gallery count (or tamed count, for ranch rewards) that reaches this reward.</summary>
        public int Count { get; set; }
        public int GiftMasterId { get; set; }
    }

    public class GallerySettingMaster
    {
        /// <summary>
        /// Rewards keyed by Count, each naming a gift by id. MasterRepository does not link these
        /// ids to gift masters.
        /// </summary>
        public GalleryReward[] GalleryRewards { get; set; }
        public GalleryReward[] RanchRewards { get; set; }
        public int FavoriteMaxCount { get; set; }
    }
}
