/*
 * Item, gift, expedition and item-guide master records read with System.Text.Json, plus the two
 * random draws made from them. Records point at each other through serialized id fields; the
 * matching object properties are [JsonIgnore], so they are null after loading until other code
 * fills them. CalcItemValue draws an item's value from its range. LotteryAbility decides whether
 * an expedition reward carries an ability and which one.
 */
using System;
using System.Text.Json.Serialization;
using OcCommon.Randoms;

namespace BrateVo.DotRike
{
    public enum ItemCategoryType
    {
        Consumable,
        Equipment,
        Headgear,
        Title,
        アビリティを習得した冒険者,
    }

    public class ItemMaster
    {
        public int Id { get; set; }
        public ItemCategoryType Type { get; set; }
        public int MinValue { get; set; }
        public int MaxValue { get; set; }
        /// <summary>The character a headgear belongs to.</summary>
        public int? CharacterMasterId { get; set; }
    }

    /// <summary>
    /// The bound passed to Next is MaxValue - MinValue + 1. For a 3 to 5 range that bound is 3, and
    /// equal MinValue and MaxValue give a bound of 1.
    /// </summary>
    public static class ItemMasterExtensions
    {
        /// <summary>A value drawn evenly from MinValue to MaxValue.</summary>
        public static int CalcItemValue(this ItemMaster master, RandomBase random) => master.MinValue + random.Next(master.MaxValue - master.MinValue + 1);
    }

    public class RewardItem
    {
        public int ItemMasterId { get; set; }
        public int Value { get; set; }
        [JsonIgnore] public ItemMaster ItemMaster { get; set; }
    }

    public class GiftMaster
    {
        public int Id { get; set; }
        public DateTimeOffset ExpiredDate { get; set; }
        public RewardItem[] Items { get; set; }
    }

    public class GiftSettingMaster
    {
        public int[] OneTimeGiftMasterIds { get; set; }
        public int? DailyGiftMasterId { get; set; }
        /// <summary>The gifts of OneTimeGiftMasterIds.</summary>
        [JsonIgnore] public GiftMaster[] StartingGiftMaster { get; set; }
        [JsonIgnore] public GiftMaster DailyGiftMaster { get; set; }
    }

    public class ExpeditionMaster
    {
        public int Id { get; set; }
        public UnlockCondition UnlockCondition { get; set; }
        public int RequiredTicketCount { get; set; }
        public ItemLotteryTable JustOnceItemLotteryTable { get; set; }
        public ItemLotteryItem[] Rewards { get; set; }
        /// <summary>Chance out of 10000 that a reward gets one of AbilityIds.</summary>
        public int AbilityProbability { get; set; }
        public int[] AbilityIds { get; set; }
    }

    public static class ExpeditionMasterExtensions
    {
        public static ItemAbility LotteryAbility(this ExpeditionMaster master, ItemMaster itemMaster, RandomBase random)
        {
            // The first draw happens only when AbilityIds has entries, so an expedition without
            // abilities uses up no random numbers. With AbilityProbability 2500, 2500 of the 10000
            // possible draws pass, and 0 lets none through.
            if (master.AbilityIds == null || master.AbilityIds.Length == 0 || random.Next(10000) >= master.AbilityProbability) return null;
            // A second draw picks an index with equal weight per array entry, so an id listed
            // twice is twice as likely to be picked.
            return new ItemAbility(master.AbilityIds[random.Next(master.AbilityIds.Length)]);
        }
    }

    /// <summary>
    /// There are two levels of chance. The table's Probability is out of 10000, while each item's
    /// Probability is only a weight relative to its siblings, so item weights need not add up to
    /// any fixed total.
    /// </summary>
    public class ItemLotteryTable
    {
        /// <summary>Chance out of 10000 that this table is drawn from.</summary>
        public int Probability { get; set; }
        public ItemLotteryItem[] Rewards { get; set; }
        public int? DramaMasterId { get; set; }
    }

    public class ItemLotteryItem
    {
        public int ItemMasterId { get; set; }
        /// <summary>Weight among the table's items.</summary>
        public int Probability { get; set; }
        [JsonIgnore] public ItemMaster ItemMaster { get; set; }
    }

    public class ExpeditionSettingMaster
    {
        public int CompleteInstantlyLimit { get; set; }
    }

    public enum ItemGuideConditionType
    {
        ItemCategory,
        ItemMasterId,
    }

    /// <summary>
    /// The JSON "Discriminator" string, "ItemCategory" or "ItemMasterId", selects the subclass. The
    /// C# Discriminator property is ignored by the serializer and set by each subclass constructor,
    /// so it always matches the object's real type.
    /// </summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "Discriminator")]
    [JsonDerivedType(typeof(ItemGuideConditionCategory), nameof(ItemGuideConditionType.ItemCategory))]
    [JsonDerivedType(typeof(ItemGuideConditionMasterId), nameof(ItemGuideConditionType.ItemMasterId))]
    public abstract class ItemGuideCondition
    {
        protected ItemGuideCondition(ItemGuideConditionType discriminator)
        {
            Discriminator = discriminator;
        }

        [JsonIgnore] public ItemGuideConditionType Discriminator { get; }
    }

    public class ItemGuideConditionCategory : ItemGuideCondition
    {
        public ItemGuideConditionCategory() : base(ItemGuideConditionType.ItemCategory) { }

        public ItemCategoryType ItemCategory { get; set; }
    }

    public class ItemGuideConditionMasterId : ItemGuideCondition
    {
        public ItemGuideConditionMasterId() : base(ItemGuideConditionType.ItemMasterId) { }

        public int[] ItemMasterIds { get; set; }
    }

    public class ItemGuideMaster
    {
        public int Id { get; set; }
        public bool IsValid { get; set; }
        public ItemGuideCondition Condition { get; set; }
    }
}
