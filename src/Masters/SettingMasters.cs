/*
 * Game settings, option menu entries, dramas and languages as read with System.Text.Json.
 * GameSettingMaster is polymorphic: the JSON "Discriminator" string, one of the four
 * GameSettingCategory names, picks the subclass, and each subclass constructor fixes the C#
 * Discriminator to match.
 */
using System.Text.Json.Serialization;
using BrateVo.DotRike.DataModels;

namespace BrateVo.DotRike
{
    /// <summary>
    /// nameof supplies the discriminator strings below, so renaming a member changes the string the
    /// JSON must carry.
    /// </summary>
    public enum GameSettingCategory
    {
        Cheat,
        Dungeon,
        Home,
        Storehouse,
    }

    [JsonPolymorphic(TypeDiscriminatorPropertyName = "Discriminator")]
    [JsonDerivedType(typeof(GameSettingMasterCheat), nameof(GameSettingCategory.Cheat))]
    [JsonDerivedType(typeof(GameSettingMasterDungeon), nameof(GameSettingCategory.Dungeon))]
    [JsonDerivedType(typeof(GameSettingMasterHome), nameof(GameSettingCategory.Home))]
    [JsonDerivedType(typeof(GameSettingMasterStorehouse), nameof(GameSettingCategory.Storehouse))]
    public abstract class GameSettingMaster
    {
        protected GameSettingMaster(GameSettingCategory discriminator)
        {
            Discriminator = discriminator;
        }

        [JsonIgnore] public GameSettingCategory Discriminator { get; }
    }

    /// <summary>Limits of the clock check against network time.</summary>
    public class GameSettingMasterCheat : GameSettingMaster
    {
        public GameSettingMasterCheat() : base(GameSettingCategory.Cheat) { }

        public int? NetworkFailedCountLimit { get; set; }
        public int? RequiredSuccessiveSuccessCount { get; set; }
    }

    /// <summary>
    /// RankingStorage.Add reads RankingMaxCount, keeps that many results per dungeon and deletes
    /// the replay files of the rest. A value of 0 keeps no results and deletes every replay it
    /// sees.
    /// </summary>
    public class GameSettingMasterDungeon : GameSettingMaster
    {
        public GameSettingMasterDungeon() : base(GameSettingCategory.Dungeon) { }

        public int SalvageProductMasterId { get; set; }
        public int BoostProductMasterId { get; set; }
        public int TutorialCharacterMasterId { get; set; }
        /// <summary>How many results each ranked dungeon keeps.</summary>
        public int RankingMaxCount { get; set; }
    }

    public class GameSettingMasterHome : GameSettingMaster
    {
        public GameSettingMasterHome() : base(GameSettingCategory.Home) { }

        public int HideAdBannerProductMasterId { get; set; }
    }

    public class GameSettingMasterStorehouse : GameSettingMaster
    {
        public GameSettingMasterStorehouse() : base(GameSettingCategory.Storehouse) { }

        /// <summary>What one purchase adds to the storehouse capacity.</summary>
        public int ExtensionCapacity { get; set; }
    }

    public enum OptionMenuType
    {
        HideAdBanner,
        OpeningRead,
        EndingRead,
        AdOverall,
        Credit,
    }

    /// <summary>
    /// Unlike the polymorphic masters here, Discriminator is an ordinary serialized property. Every
    /// option menu entry is this same class, and the enum only labels it.
    /// </summary>
    public class OptionMenu
    {
        public OptionMenuType Discriminator { get; set; }
    }

    public class OptionMenuSettingMaster
    {
        public OptionMenu[] Items { get; set; }
    }

    public class DramaMaster
    {
        public int Id { get; set; }
        public Drama[] Dramas { get; set; }
    }

    public class Drama
    {
        public int Id { get; set; }
    }

    public class LanguageMaster
    {
        public LanguageCode Code { get; set; }
        public string Name { get; set; }
    }
}
