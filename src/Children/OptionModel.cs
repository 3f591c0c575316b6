/*
 * Holds the player's client settings, such as volumes, input and language options, in one cached
 * config object. The object is read from and written to a single JSON entry in the option storage
 * folder, and a separate GDPR agreement entry lives in its own folder. Reading any setting loads
 * the config once and seeds every change stream. Setters then change only the cached copy and push
 * the new value, so nothing reaches storage until SaveClientConfig runs. Two static helpers read
 * or rewrite the stored language without touching any instance's cache.
 */
using System;
using BrateVo.Bcl;
using BrateVo.DotRike.DataModels;
using BrateVo.DotRike.Utility;
using OcCommon.Storage;
using GeneratedCommon.Serialization;
using GeneratedCommon.Serialization.Json;
using System.Reactive.Subjects;

namespace BrateVo.DotRike.Game.Children
{
    public class OptionModel : ChildModelBase
    {
        static readonly string _configStorageKey = "config";
        static readonly string _gdprStorageKey = "gdpr";
        /// <summary>
        /// Static, so every instance and the static helpers share it; the config and GDPR entries
        /// are both stored as JSON text.
        /// </summary>
        static readonly ISerializerFactory _serializer = new JsonSerializerFactory();

        /// <summary>
        /// A plain Subject, unlike the streams below: it replays nothing, so a subscriber added
        /// after the load hears only later volume changes, and each emission carries the whole
        /// config.
        /// </summary>
        private Subject<ClientConfig> _volumeChanged = new Subject<ClientConfig>();
        /// <summary>
        /// These streams hold false (language holds Ja) until the config loads, so early
        /// subscribers see that first and get the loaded value once any setting is read.
        /// </summary>
        private BehaviorSubject<bool> _isUseGamePadChanged = new BehaviorSubject<bool>(false);
        private BehaviorSubject<bool> _isLeftHandedChanged = new BehaviorSubject<bool>(false);
        private BehaviorSubject<bool> _dashModeChanged = new BehaviorSubject<bool>(false);
        private BehaviorSubject<bool> _usePushNotificationsChanged = new BehaviorSubject<bool>(false);
        private BehaviorSubject<LanguageCode> _languageCodeChanged = new BehaviorSubject<LanguageCode>(LanguageCode.Ja);

        private MasterRepository Masters
        {
            get { return Parent.Masters; }
        }

        private ClientConfig _config;
        /// <summary>
        /// Loaded lazily on first access; the first read of any setting also pushes the loaded
        /// values to every setting stream.
        /// </summary>
        private ClientConfig Config
        {
            get
            {
                // Any getter or setter can trigger this first load, so a setter first emits the
                // loaded value on its stream and then emits the new one.
                if (_config == null)
                    LoadClientConfig();

                return _config;
            }
        }

        public IObservable<ClientConfig> VolumeChanged
        {
            get { return _volumeChanged; }
        }

        public float BgmVolume
        {
            // The stored value is cast to float on read; the setter accepts any float as given.
            get { return (float)Config.BgmVolume; }
            set
            {
                Config.BgmVolume = value;
                // Subscribers receive the shared config object itself and read all three volumes
                // from it.
                _volumeChanged.OnNext(Config);
            }
        }

        public float SeVolume
        {
            get { return (float)Config.SeVolume; }
            set
            {
                Config.SeVolume = value;
                _volumeChanged.OnNext(Config);
            }
        }

        public float VoiceVolume
        {
            get { return (float)Config.VoiceVolume; }
            set
            {
                Config.VoiceVolume = value;
                _volumeChanged.OnNext(Config);
            }
        }

        /// <summary>
        /// Changes only the cached config; unlike most settings here it raises no stream.
        /// </summary>
        public bool IsSignin
        {
            get { return Config.IsSignin; }
            set
            {
                Config.IsSignin = value;
            }
        }

        public IObservable<bool> IsUseGamePadChanged
        {
            get { return _isUseGamePadChanged; }
        }

        public bool IsUseGamePad
        {
            get { return Config.IsUseGamePad; }
            set
            {
                Config.IsUseGamePad = value;
                _isUseGamePadChanged.OnNext(value);
            }
        }

        public IObservable<bool> IsLeftHandedChanged
        {
            get { return _isLeftHandedChanged; }
        }

        public bool IsLeftHanded
        {
            get { return Config.IsLeftHanded; }
            set
            {
                Config.IsLeftHanded = value;
                _isLeftHandedChanged.OnNext(value);
            }
        }

        public IObservable<bool> DashModeChanged
        {
            get { return _dashModeChanged; }
        }

        public bool IsDashModeDisabled
        {
            get { return Config.IsDashModeDisabled; }
            set
            {
                Config.IsDashModeDisabled = value;
                _dashModeChanged.OnNext(value);
            }
        }

        /// <summary>
        /// Like IsSignin, this changes only the cached config and raises no stream.
        /// </summary>
        public bool DefaultIsAutoDash
        {
            get { return Config.DefaultIsAutoDash; }
            set
            {
                Config.DefaultIsAutoDash = value;
            }
        }

        public IObservable<bool> UsePushNotificationsChanged
        {
            get { return _usePushNotificationsChanged; }
        }

        public bool UsePushNotifications
        {
            get { return Config.UsePushNotifications; }
            set
            {
                Config.UsePushNotifications = value;
                _usePushNotificationsChanged.OnNext(value);
            }
        }

        public IObservable<LanguageCode> LanguageCodeChanged
        {
            get { return _languageCodeChanged; }
        }

        public LanguageCode LanguageCode
        {
            get { return Config.LanguageCode; }
            set
            {
                Config.LanguageCode = value;
                _languageCodeChanged.OnNext(value);
            }
        }

        public string GetLanguageDisplayName(LanguageCode languageCode)
        {
            return Masters.GetLanguage(languageCode).Name;
        }

        public static LanguageCode GetCurrentLanguageCode(IStorage storage)
        {
            // Reads storage on each call and ignores any instance's cached config, so it works
            // without an OptionModel instance.
            return LoadClientConfigInternal(storage).LanguageCode;
        }

        public static void SetCurrentLanguageCode(IStorage storage, LanguageCode languageCode)
        {
            // Read-modify-write of the stored entry; an instance that has already loaded keeps its
            // old language in memory, and its next SaveClientConfig writes that older value back.
            var clientConfig = LoadClientConfigInternal(storage);
            clientConfig.LanguageCode = languageCode;
            SaveClientConfigInternal(storage, clientConfig);
        }

        IStorage Storage
        {
            get { return Parent.Storage; }
        }

        /// <summary>
        /// Every setting stream is seeded here with the loaded value.
        /// </summary>
        private void LoadClientConfig()
        {
            // _config is assigned before the emissions, so a subscriber that reads a setting in
            // its callback sees this config instead of starting a second load.
            _config = LoadClientConfigInternal(Storage);
            _volumeChanged.OnNext(_config);
            _isUseGamePadChanged.OnNext(_config.IsUseGamePad);
            _isLeftHandedChanged.OnNext(_config.IsLeftHanded);
            _dashModeChanged.OnNext(_config.IsDashModeDisabled);
            _usePushNotificationsChanged.OnNext(_config.UsePushNotifications);
            _languageCodeChanged.OnNext(_config.LanguageCode);
        }

        static ClientConfig LoadClientConfigInternal(IStorage baseStorage)
        {
            var option = baseStorage.OpenFolder(StorageFolderNames.OptionKey);
            var kv = new LocalFolderKeyValueStorage(option);
            var json = kv.Read(_configStorageKey);
            // A missing or empty entry yields a fresh config from fixed constructor values,
            // including LanguageCode.Ja, which is not stored until SaveClientConfig runs.
            if (string.IsNullOrEmpty(json))
            {
                return new ClientConfig(1, 1, 1, LanguageCode.Ja, false, true, true, false, false, false);
            }
            else
                return _serializer.DeserializeFromString<ClientConfig>(json);
        }

        public void SaveClientConfig()
        {
            // Writes the config as it stands, loading it first if no setting has been read yet.
            SaveClientConfigInternal(Storage, Config);
        }

        static void SaveClientConfigInternal(IStorage baseStorage, ClientConfig config)
        {
            var option = baseStorage.OpenFolder(StorageFolderNames.OptionKey);
            var kv = new LocalFolderKeyValueStorage(option);
            var json = _serializer.SerializeToString(config);
            kv.Write(_configStorageKey, json);
        }

        public void Delete()
        {
            // Clears the whole option folder but keeps the cached _config, so settings still read
            // their old values and a later save writes them again.
            Storage.OpenFolder(StorageFolderNames.OptionKey).DeleteAll();
        }

        public void SetGdprAgreed()
        {
            var gdpr = Storage.OpenFolder(StorageFolderNames.GdprKey);
            var kv = new LocalFolderKeyValueStorage(gdpr);
            // Always writes a record with agreement set to true.
            var json = _serializer.SerializeToString(new Gdpr(true));
            kv.Write(_gdprStorageKey, json);
        }

        public bool GetGdprAgreed()
        {
            var gdpr = Storage.OpenFolder(StorageFolderNames.GdprKey);
            var kv = new LocalFolderKeyValueStorage(gdpr);
            var json = kv.Read(_gdprStorageKey);
            // No stored entry counts as not agreed.
            if (string.IsNullOrEmpty(json))
                return false;
            else
                return _serializer.DeserializeFromString<Gdpr>(json).Agreed;
        }

        public void GdprDelete()
        {
            Storage.OpenFolder(StorageFolderNames.GdprKey).DeleteAll();
        }
    }
}
