/*
 * Holds the game's master tables and resolves the ids inside them into object references.
 * LoadAsync reads the version file and each table it names from bundled resources, while a
 * subclass such as CacheMasterRepository fetches the texts its own way. Both paths end in Load,
 * which merges the texts into one JSON object, deserializes it into MasterData and runs Link. The
 * properties and Get* lookups work only after Load has run, since they all read _data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GeneratedCommon.Serialization;
using OcCommon.Resource;
using BrateVo.DotRike.DataModels;

namespace BrateVo.DotRike.Game
{
    /// <summary>
    /// The master data. Each table is one JSON text named in the master version (MasterVersion.json
    /// beside the bundled tables); ids are linked to their masters once the tables are read, and a
    /// Get* of an unknown id gives null.
    /// </summary>
    public class MasterRepository
    {
        /// <summary>
        /// Its property names are the JSON keys that Load builds from the table names, so a table
        /// reaches a property only when its name matches, and a property whose table is not listed
        /// stays null. Link reads Gifts, Shops, Dungeons, Expeditions, Gallerys, Products and
        /// GiftSettingMaster without null checks, so those tables need to be listed.
        /// </summary>
        public class MasterData
        {
            public DungeonMaster[] Dungeons { get; set; }
            public CharacterMaster[] Characters { get; set; }
            public ExpeditionMaster[] Expeditions { get; set; }
            public ItemMaster[] Items { get; set; }
            public EnemyMaster[] Enemies { get; set; }
            public GiftMaster[] Gifts { get; set; }
            public GalleryMaster[] Gallerys { get; set; }
            public ShopMaster[] Shops { get; set; }
            public ProductMaster[] Products { get; set; }
            public DramaMaster[] Dramas { get; set; }
            public ItemGuideMaster[] ItemGuides { get; set; }
            public LanguageMaster[] Languages { get; set; }
            public GameSettingMaster[] GameSettings { get; set; }
            public GiftSettingMaster GiftSettingMaster { get; set; }
            public OptionMenuSettingMaster OptionMenuSettingMaster { get; set; }
            public ShopSettingMaster ShopSettingMaster { get; set; }
            public GallerySettingMaster GallerySettingMaster { get; set; }
            public ExpeditionSettingMaster ExpeditionSettingMaster { get; set; }
        }

        /// <summary>
        /// Resource paths are Masters/MasterVersion.json and Masters/&lt;table name&gt;.json.
        /// </summary>
        const string MasterVersionFileName = "MasterVersion.json";
        const string MastersFolder = "Masters/";

        MasterData _data;

        /// <summary>
        /// Tables are loaded one after another in version order, so tables[i] lines up with
        /// version.Tables[i] as Load expects.
        /// </summary>
        public static async Task<MasterRepository> LoadAsync(IResourceProvider rp, ISerializerFactory serializer, CancellationToken ct)
        {
            var version = serializer.DeserializeFromString<MasterVersion>(await rp.LoadTextAsync(MastersFolder + MasterVersionFileName, ct));
            var tables = new List<string>();
            foreach (var name in version.Tables)
            {
                tables.Add(await rp.LoadTextAsync(MastersFolder + name + ".json", ct));
            }

            var repository = new MasterRepository();
            repository.Load(version.Tables, tables, serializer);
            return repository;
        }

        protected void Load(string[] names, IList<string> tables, ISerializerFactory serializer)
        {
            // Each table text is inserted as it is and each name is only wrapped in quotes, so
            // every table must be a complete JSON value. Example: names Dungeons and Items with
            // texts [a] and [b] give {"Dungeons":[a],"Items":[b]}.
            var json = "{" + string.Join(",", names.Select((name, i) => "\"" + name + "\":" + tables[i])) + "}";
            _data = serializer.DeserializeFromString<MasterData>(json);
            Link();
        }

        // Master ids start at 1, so a missing id (null, read as 0) finds no master.
        void Link()
        {
            // Reward items from gifts, gold shops, medal shops and headgear packs sold in charge
            // shops all get their ItemMaster from their ItemMasterId.
            var rewardItems = _data.Gifts.SelectMany(x => x.Items)
                .Concat(_data.Shops.OfType<ShopMasterGold>().Select(x => x.Item))
                .Concat(_data.Shops.OfType<ShopMasterMedal>().Select(x => x.Item))
                .Concat(_data.Shops.OfType<ShopMasterCharge>().Select(x => x.Product).OfType<ChargeShopProductHeadgearPack>().SelectMany(x => x.Items));
            foreach (var item in rewardItems) item.ItemMaster = GetItem(item.ItemMasterId);

            // A dungeon without rewards has a null array, which is read here as empty. A reward's
            // per-character gifts are linked whether or not the reward has its own gift id.
            foreach (var reward in _data.Dungeons.SelectMany(x => x.DungeonRewards ?? new DungeonReward[0]))
            {
                reward.GiftMaster = GetGift(reward.GiftMasterId ?? 0);
                foreach (var gift in reward.GiftForEachCharacters ?? new GiftForEachCharacter[0]) gift.GiftMaster = GetGift(gift.GiftMasterId);
            }

            // Takes each expedition's rewards plus its just-once lottery rewards, when that
            // lottery table exists.
            var lotteryItems = _data.Expeditions.SelectMany(x => x.Rewards.Concat(x.JustOnceItemLotteryTable?.Rewards ?? new ItemLotteryItem[0]));
            foreach (var item in lotteryItems) item.ItemMaster = GetItem(item.ItemMasterId);

            // The EnemyMaster array keeps the order of EnemyMasterIds, with null for any unknown
            // id.
            foreach (var gallery in _data.Gallerys.OfType<GalleryMasterEnemy>()) gallery.EnemyMaster = gallery.EnemyMasterIds.Select(GetEnemy).ToArray();

            var giftSetting = _data.GiftSettingMaster;
            // StartingGiftMaster stays null when no one-time gift ids are given.
            giftSetting.StartingGiftMaster = giftSetting.OneTimeGiftMasterIds?.Select(GetGift).ToArray();
            giftSetting.DailyGiftMaster = GetGift(giftSetting.DailyGiftMasterId ?? 0);

            foreach (var product in _data.Products)
            {
                product.CharacterMaster = GetCharacter(product.CharacterMasterId ?? 0);
                product.DungeonMaster = GetDungeon(product.DungeonMasterId ?? 0);
                product.ExpeditionMaster = GetExpedition(product.ExpeditionMasterId ?? 0);
                // The setting is found by casting the product's category to int and matching it
                // against the settings' discriminators, and the three as casts then leave at most
                // one typed setting set. Example: a storehouse setting fills only
                // GameSettingMasterStorehouse, whose ExtensionCapacity
                // ItemModel.ExtendStorehouseCapacity adds to the capacity.
                var setting = product.GameSettingCategory == null ? null : GetGameSetting((int)product.GameSettingCategory.Value);
                product.GameSettingMasterStorehouse = setting as GameSettingMasterStorehouse;
                product.GameSettingMasterDungeon = setting as GameSettingMasterDungeon;
                product.GameSettingMasterHome = setting as GameSettingMasterHome;
                product.ShopMaster = GetShop(product.ShopMasterId ?? 0);
            }

            foreach (var shop in _data.Shops.OfType<ShopMasterMedal>()) shop.ProductMaster = GetProduct(shop.ProductMasterId);
            // A charge shop's product link sits on its Product, not on the shop itself.
            foreach (var shop in _data.Shops.OfType<ShopMasterCharge>()) shop.Product.ProductMaster = GetProduct(shop.Product.ProductMasterId);
        }

        public IEnumerable<DungeonMaster> Dungeons => _data.Dungeons;
        public IEnumerable<CharacterMaster> Characters => _data.Characters;
        public IEnumerable<ExpeditionMaster> Expeditions => _data.Expeditions;
        public IEnumerable<ShopMaster> Shops => _data.Shops;
        public IEnumerable<GalleryMaster> Gallerys => _data.Gallerys;
        public IEnumerable<ItemGuideMaster> ItemGuides => _data.ItemGuides;

        public GiftSettingMaster GiftSettingMaster => _data.GiftSettingMaster;
        public OptionMenuSettingMaster OptionMenuSettingMaster => _data.OptionMenuSettingMaster;
        public ShopSettingMaster ShopSettingMaster => _data.ShopSettingMaster;
        public GallerySettingMaster GallerySettingMaster => _data.GallerySettingMaster;
        public ExpeditionSettingMaster ExpeditionSettingMaster => _data.ExpeditionSettingMaster;
        /// <summary>
        /// Looked up on every read; null when the home category's setting is missing or of another
        /// type.
        /// </summary>
        public GameSettingMasterHome HomeSettingMaster => GetGameSetting((int)GameSettingCategory.Home) as GameSettingMasterHome;
        public GameSettingMasterDungeon DungeonSettingMaster => GetGameSetting((int)GameSettingCategory.Dungeon) as GameSettingMasterDungeon;

        /// <summary>
        /// Each Get* scans its table from the start on every call, so the first entry with a
        /// duplicate id wins.
        /// </summary>
        public DungeonMaster GetDungeon(int id) => _data.Dungeons.FirstOrDefault(x => x.Id == id);
        public CharacterMaster GetCharacter(int id) => _data.Characters.FirstOrDefault(x => x.Id == id);
        public ExpeditionMaster GetExpedition(int id) => _data.Expeditions.FirstOrDefault(x => x.Id == id);
        public ItemMaster GetItem(int id) => _data.Items.FirstOrDefault(x => x.Id == id);
        public EnemyMaster GetEnemy(int id) => _data.Enemies.FirstOrDefault(x => x.Id == id);
        public GiftMaster GetGift(int id) => _data.Gifts.FirstOrDefault(x => x.Id == id);
        public GalleryMaster GetGallery(int id) => _data.Gallerys.FirstOrDefault(x => x.Id == id);
        public ShopMaster GetShop(int id) => _data.Shops.FirstOrDefault(x => x.Id == id);
        public ProductMaster GetProduct(int id) => _data.Products.FirstOrDefault(x => x.Id == id);
        public DramaMaster GetDrama(int id) => _data.Dramas.FirstOrDefault(x => x.Id == id);
        public ItemGuideMaster GetItemGuide(int id) => _data.ItemGuides.FirstOrDefault(x => x.Id == id);
        public LanguageMaster GetLanguage(LanguageCode code) => _data.Languages.FirstOrDefault(x => x.Code == code);
        public GameSettingMaster GetGameSetting(int category) => _data.GameSettings.FirstOrDefault(x => (int)x.Discriminator == category);
    }
}
