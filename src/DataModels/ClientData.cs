/*
 * Plain data shapes for client settings, consent, reading and ad-watching records, and the master
 * data version. ReadDrama, ReadTips and AdWatchedDateTime are the element types of the matching
 * arrays in SyncResult. LanguageCode is the key that MasterRepository.GetLanguage looks up, and
 * MasterVersion decides how both master repositories find and order their tables.
 */
using System;

namespace BrateVo.DotRike.DataModels
{
    /// <summary>
    /// With no explicit values Ja is 0 and En is 1, so a default LanguageCode is Ja.
    /// </summary>
    public enum LanguageCode
    {
        Ja,
        En,
    }

    public class ClientConfig
    {
        /// <summary>
        /// All ten settings are passed by position, and the properties stay settable, so a config
        /// can be changed after it is built.
        /// </summary>
        public ClientConfig(double bgmVolume, double seVolume, double voiceVolume, LanguageCode languageCode, bool isSignin,
            bool isUseGamePad, bool isLeftHanded, bool isDashModeDisabled, bool defaultIsAutoDash, bool usePushNotifications)
        {
            BgmVolume = bgmVolume;
            SeVolume = seVolume;
            VoiceVolume = voiceVolume;
            LanguageCode = languageCode;
            IsSignin = isSignin;
            IsUseGamePad = isUseGamePad;
            IsLeftHanded = isLeftHanded;
            IsDashModeDisabled = isDashModeDisabled;
            DefaultIsAutoDash = defaultIsAutoDash;
            UsePushNotifications = usePushNotifications;
        }

        /// <summary>
        /// No range is enforced on the volumes here.
        /// </summary>
        public double BgmVolume { get; set; }
        public double SeVolume { get; set; }
        public double VoiceVolume { get; set; }
        public LanguageCode LanguageCode { get; set; }
        public bool IsSignin { get; set; }
        public bool IsUseGamePad { get; set; }
        public bool IsLeftHanded { get; set; }
        public bool IsDashModeDisabled { get; set; }
        public bool DefaultIsAutoDash { get; set; }
        public bool UsePushNotifications { get; set; }
    }

    public class Gdpr
    {
        public Gdpr(bool agreed)
        {
            Agreed = agreed;
        }

        public bool Agreed { get; }
    }

    public enum DramaCategory
    {
        /// <summary>
        /// Numbering starts at 1, so Character is 2 through Rancher at 5, and a default
        /// DramaCategory of 0 matches no named category.
        /// </summary>
        Main = 1,
        Character,
        Hint,
        GiftFromFairy,
        Rancher,
    }

    public class ReadDrama
    {
        public ReadDrama(long id, DramaCategory category, int dramaId, int characterMasterId)
        {
            Id = id;
            Category = category;
            DramaId = dramaId;
            CharacterMasterId = characterMasterId;
        }

        public long Id { get; }
        public DramaCategory Category { get; }
        public int DramaId { get; }
        public int CharacterMasterId { get; }
    }

    public class ReadTips
    {
        public ReadTips(int id, int dungeonId, int tipsId)
        {
            Id = id;
            DungeonId = dungeonId;
            TipsId = tipsId;
        }

        public int Id { get; }
        public int DungeonId { get; }
        public int TipsId { get; }
    }

    public class AdWatchedDateTime
    {
        public AdWatchedDateTime(DateTimeOffset watchedDateTime)
        {
            WatchedDateTime = watchedDateTime;
        }

        public DateTimeOffset WatchedDateTime { get; }
    }

    /// <summary>The master data version that the master server reports, with its tables in master id order.</summary>
    public class MasterVersion
    {
        /// <summary>
        /// CacheMasterRepository compares this number's string form with the one it cached, and
        /// clears its storage when they differ.
        /// </summary>
        public int Version { get; set; }
        public string[] Tables { get; set; }
    }
}
