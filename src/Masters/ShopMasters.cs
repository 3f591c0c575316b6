/*
 * Prices, products and shop entries read with System.Text.Json. Price, ShopMaster and
 * ChargeShopProduct are polymorphic, and the JSON type marker picks the subclass. For Price and
 * ShopMaster, each subclass constructor fixes a [JsonIgnore] Discriminator to match. A
 * ProductMaster names what it sells through nullable ids. Its object references and the shop flags
 * IsNew and IsPurchased are [JsonIgnore], so they start empty after loading and are set by other
 * code.
 */
using System.Text.Json.Serialization;

namespace BrateVo.DotRike
{
    public enum PriceType
    {
        Gold,
        Medal,
    }

    /// <summary>
    /// Each subclass declares its own Value, so reading the amount of a price needs the concrete
    /// type, not just the base.
    /// </summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "Discriminator")]
    [JsonDerivedType(typeof(PriceGold), nameof(PriceType.Gold))]
    [JsonDerivedType(typeof(PriceMedal), nameof(PriceType.Medal))]
    public abstract class Price
    {
        protected Price(PriceType discriminator)
        {
            Discriminator = discriminator;
        }

        [JsonIgnore] public PriceType Discriminator { get; }
    }

    public class PriceGold : Price
    {
        public PriceGold() : base(PriceType.Gold) { }

        public int Value { get; set; }
    }

    public class PriceMedal : Price
    {
        public PriceMedal() : base(PriceType.Medal) { }

        public int Value { get; set; }
    }

    public class ExpeditionTicketMaster
    {
        public int Value { get; set; }
    }

    /// <summary>A product grants the first of its links that is set (see ProductModel).</summary>
    public class ProductMaster
    {
        public int Id { get; set; }
        public Price Price { get; set; }
        public int? CharacterMasterId { get; set; }
        public int? DungeonMasterId { get; set; }
        public int? ExpeditionMasterId { get; set; }
        /// <summary>
        /// The category is the serialized link. The storehouse, dungeon and home setting objects
        /// below are [JsonIgnore] and are never read from JSON.
        /// </summary>
        public GameSettingCategory? GameSettingCategory { get; set; }
        public ExpeditionTicketMaster ExpeditionTicketMaster { get; set; }
        public int? ShopMasterId { get; set; }

        [JsonIgnore] public CharacterMaster CharacterMaster { get; set; }
        [JsonIgnore] public DungeonMaster DungeonMaster { get; set; }
        [JsonIgnore] public ExpeditionMaster ExpeditionMaster { get; set; }
        [JsonIgnore] public GameSettingMasterStorehouse GameSettingMasterStorehouse { get; set; }
        [JsonIgnore] public GameSettingMasterDungeon GameSettingMasterDungeon { get; set; }
        [JsonIgnore] public GameSettingMasterHome GameSettingMasterHome { get; set; }
        [JsonIgnore] public ShopMaster ShopMaster { get; set; }
    }

    public enum ShopMasterType
    {
        Gold,
        Medal,
        Charge,
    }

    public enum SellingType
    {
        Once,
        Unlimited,
    }

    [JsonPolymorphic(TypeDiscriminatorPropertyName = "Discriminator")]
    [JsonDerivedType(typeof(ShopMasterGold), nameof(ShopMasterType.Gold))]
    [JsonDerivedType(typeof(ShopMasterMedal), nameof(ShopMasterType.Medal))]
    [JsonDerivedType(typeof(ShopMasterCharge), nameof(ShopMasterType.Charge))]
    public abstract class ShopMaster
    {
        protected ShopMaster(ShopMasterType discriminator)
        {
            Discriminator = discriminator;
        }

        /// <summary>
        /// Id sits on the base, so every shop subclass is serialized with it alongside its
        /// discriminator.
        /// </summary>
        public int Id { get; set; }
        [JsonIgnore] public ShopMasterType Discriminator { get; }
        [JsonIgnore] public bool IsNew { get; set; }
    }

    /// <summary>Sold for gold; the item goes to the baggage.</summary>
    public class ShopMasterGold : ShopMaster
    {
        public ShopMasterGold() : base(ShopMasterType.Gold) { }

        public UnlockConditionDungeon UnlockCondition { get; set; }
        public SellingType SellingType { get; set; }
        public int SellingPrice { get; set; }
        public RewardItem Item { get; set; }
    }

    /// <summary>Sold for medals through its product.</summary>
    public class ShopMasterMedal : ShopMaster
    {
        public ShopMasterMedal() : base(ShopMasterType.Medal) { }

        public int ProductMasterId { get; set; }
        public RewardItem Item { get; set; }
        [JsonIgnore] public ProductMaster ProductMaster { get; set; }
    }

    public class ShopMasterCharge : ShopMaster
    {
        public ShopMasterCharge() : base(ShopMasterType.Charge) { }

        public ChargeShopProduct Product { get; set; }
        [JsonIgnore] public bool IsPurchased { get; set; }
    }

    public enum ChargeShopProductType
    {
        Character,
        GameParameter,
        Common,
    }

    /// <summary>A headgear pack is marked "$type": "HeadgearPack"; any other product is this class.</summary>
    [JsonPolymorphic(IgnoreUnrecognizedTypeDiscriminators = true)]
    [JsonDerivedType(typeof(ChargeShopProductHeadgearPack), "HeadgearPack")]
    public class ChargeShopProduct
    {
        /// <summary>
        /// This Discriminator is an ordinary serialized enum, separate from the "$type" marker that
        /// picks the class. A headgear pack therefore still carries its own ChargeShopProductType
        /// value.
        /// </summary>
        public ChargeShopProductType Discriminator { get; set; }
        public int ProductMasterId { get; set; }
        [JsonIgnore] public ProductMaster ProductMaster { get; set; }
    }

    public class ChargeShopProductHeadgearPack : ChargeShopProduct
    {
        public RewardItem[] Items { get; set; }
    }

    /// <summary>
    /// For example, StartHour 22 with EndHour 2 covers hours 22, 23, 0 and 1, while 9 to 17 covers
    /// 9 through 16.
    /// </summary>
    public class CampaignTimeZone
    {
        public int StartHour { get; set; }
        /// <summary>Exclusive; a zone whose end is not after its start wraps past midnight.</summary>
        public int EndHour { get; set; }
    }

    public class ShopSettingMaster
    {
        public CampaignTimeZone[] TimeZones { get; set; }
        public int MedalAcquisitionUpperLimit { get; set; }
    }
}
