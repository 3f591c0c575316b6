using System.Collections.Generic;
using System.Linq;

namespace BrateVo.DotRike.Utility
{
    public static class ShopMasterExtensions
    {
        /// <summary>What buying the shop master gives: its item, or a headgear pack's items.</summary>
        public static IEnumerable<RewardItem> GetRewardItems(this ShopMaster master)
        {
            switch (master)
            {
                case ShopMasterGold gold:
                    return new[] { gold.Item };
                case ShopMasterMedal medal:
                    return new[] { medal.Item };
                default:
                    return master.TryGetHeadgearPack()?.Items ?? Enumerable.Empty<RewardItem>();
            }
        }

        /// <summary>The headgear pack that a charge shop sells, or null.</summary>
        public static ChargeShopProductHeadgearPack TryGetHeadgearPack(this ShopMaster master) =>
            (master as ShopMasterCharge)?.Product as ChargeShopProductHeadgearPack;
    }

    public static class CampaignTimeZoneExtensions
    {
        /// <summary>EndHour is exclusive; a zone that ends at or before its start wraps past midnight.</summary>
        public static bool WithinRange(this CampaignTimeZone zone, int hour) =>
            zone.StartHour < zone.EndHour
                ? zone.StartHour <= hour && hour < zone.EndHour
                : zone.StartHour <= hour || hour < zone.EndHour;
    }
}

namespace BrateVo.DotRike.Game.Utilities
{
}
