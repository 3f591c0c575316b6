/*
 * Root of the game state. It holds the storage folders, the serializer factory, the AES key, the
 * master data and the shared SyncRepository, and it creates the child models, which reach all of
 * these through Parent. Either LoadMastersAsync overload fills Masters and raises LoadMasters.
 * LoadSyncResult then reads the saved sync result, binds it to Masters and resets the repository.
 * Every save writes a fresh Repository.ToSyncResult snapshot through SyncResultStorage.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using GeneratedCommon.Api;
using GeneratedCommon.Dependency;
using GeneratedCommon.Serialization;
using GeneratedCommon.Tasks;
using OcCommon.Resource;
using OcCommon.Storage;
using BrateVo.DotRike.DataModels;
using BrateVo.DotRike.Game.Children;

namespace BrateVo.DotRike.Game
{
    public class GameModel
    {
        /// <summary>
        /// Passed to DungeonModel.UpdateDungeonRecords on every repository reset.
        /// </summary>
        internal const int CurrentSaveDataVersion = 1;

        IEnumerable<ChildModelBase> _children;

        public GameModel(IStorage rootStorage, IStorage cacheStorage, ISerializerFactory serializer, string aesKey)
        {
            AesKey = aesKey;
            Storage = rootStorage;
            Serializer = serializer;
            // Opens a "Game" subfolder of the root storage. Sync results live in their own
            // "SyncResult" folder under the root.
            GameStorage = Storage.OpenFolder("Game");
            CacheStorage = cacheStorage;

            SyncResultStorage = new SyncResultStorage(Storage, serializer, aesKey);
            Repository = new SyncRepository();

            // Runs last, so the storages, serializer, key and repository exist before any child is
            // bound to this parent. Masters is still null at this point.
            CreateChildren();
        }

        internal IStorage Storage { get; }
        internal IStorage GameStorage { get; }
        internal IStorage CacheStorage { get; }
        internal string AesKey { get; private set; }

        /// <summary>
        /// Stays null until a LoadMastersAsync overload assigns it. LoadSyncResult passes it to
        /// SetRepository, so masters should be loaded first.
        /// </summary>
        public MasterRepository Masters { get; private set; }

        public MasterVersion MasterVersion { get; private set; }

        public ISerializerFactory Serializer { get; private set; }

        // Sync
        public SyncRepository Repository { get; private set; }
        SyncResultStorage SyncResultStorage { get; set; }

        public void LoadSyncResult()
        {
            var result = SyncResultStorage.Load();

            // With no saved data, the repository keeps its empty state and only gets version 1.
            if (result != null)
            {
                // Masterの初期化
                result.SetRepository(Masters);

                RepositoryReset(result);
            }
            else
            {
                Repository.SetVersion(1);
            }
        }

        void RepositoryReset(SyncResult sync)
        {
            // Reset works on the same repository instance, so children that read Parent.Repository
            // see the new data.
            Repository.Reset(sync);

            // 以下、Repository.Reset以降に配置する必要があるAPI
            ExpeditionModel.UpdateUnlockState();
            var isDungeonRecordUpdated = DungeonModel.UpdateDungeonRecords(Repository, CurrentSaveDataVersion);

            // 必要なら上書き
            if (isDungeonRecordUpdated)
            {
                // Saves only when the dungeon record update changed something, so that the
                // migrated records are written back.
                SaveSyncResult();
            }
        }

        public void SaveSyncResult()
        {
            SyncResultStorage.Save(Repository.ToSyncResult());
        }

        internal void ResetSyncResult(SyncResult sync)
        {
            // The incoming result is written to storage before it is applied. If the dungeon
            // records then change, RepositoryReset saves a second time.
            SyncResultStorage.Save(sync);
            sync.SetRepository(Masters);
            RepositoryReset(sync);
        }

        internal byte[] GetSyncResult()
        {
            // Same encrypted byte form as the saved file, but nothing is written.
            return SyncResultStorage.Serialize(Repository.ToSyncResult());
        }

        public void DeleteSyncResult()
        {
            // Removes only the saved file. The in-memory repository keeps its current data until
            // it is reset.
            SyncResultStorage.Clear();
        }

        public void DebugDeleteAllStorage()
        {
            Storage.Delete();
            CacheStorage.Delete();
        }

        // MasterData
        public IObservable<Null> LoadMasters => _loadMasters;
        /// <summary>
        /// A plain Subject does not replay, so subscribers that arrive after a load has finished
        /// miss that notification.
        /// </summary>
        Subject<Null> _loadMasters = new Subject<Null>();

        public Task LoadMastersAsync(ApiClientBase apiClient, ISerializerFactory serializer, CancellationToken ct)
        {
            var initApi = new InitApi(apiClient);
            var storage = CacheStorage.OpenFolder("Masters");

            return initApi.GetMasterVersionAsync(ct)
                .OnSuccessWithTask(res =>
                {
                    // サーバーから本バージョンダウンロード
                    var cacheMasters = new CacheMasterRepository(initApi, storage, serializer, masterId => new GetMastersOption(masterId, null));
                    // Masters points to the cache repository before LoadAllAsync finishes, so
                    // readers can see it while it is still loading. LoadMasters is raised only in
                    // the last step of the chain.
                    Masters = cacheMasters;

                    MasterVersion = res.MasterVersion;

                    // ダウンロードが終わったらMasters通知をだす感じですかね
                    return cacheMasters.LoadAllAsync(res.MasterVersion);
                })
                .OnSuccess(() =>
                {
                    _loadMasters.OnNext(null);
                });
        }

        public Task LoadMastersAsync(IResourceProvider rp, ISerializerFactory serializer, CancellationToken ct)
        {
            // Unlike the API overload, this path leaves MasterVersion unchanged.
            return MasterRepository.LoadAsync(rp, serializer, ct).OnSuccess(x =>
            {
                Masters = x;
                _loadMasters.OnNext(null);
            });
        }

        public void ClearCache()
        {
            CacheStorage.Delete();
        }

        //child
        public ItemGuideModel ItemGuide { get; private set; }
        public DungeonModel DungeonModel { get; private set; }
        public ExpeditionModel ExpeditionModel { get; private set; }
        public ItemModel ItemModel { get; private set; }
        public CharacterModel CharacterModel { get; private set; }
        public OptionModel OptionModel { get; private set; }
        public ProductModel ProductModel { get; private set; }
        public ReadDramaModel ReadDramaModel { get; private set; }
        public ReadTipsModel ReadTipsModel { get; private set; }
        public ShopModel ShopModel { get; private set; }
        public GalleryModel GalleryModel { get; private set; }
        public HomeModel HomeModel { get; private set; }
        public BackupModel BackupModel { get; private set; }

        private void CreateChildren()
        {
            // Each assignment stores the new child in its property and passes that same instance
            // to Initialize, which binds it to this GameModel.
            _children = ChildModelBase.Initialize(this,
                ItemGuide = new ItemGuideModel(),
                DungeonModel = new DungeonModel(),
                ExpeditionModel = new ExpeditionModel(),
                ItemModel = new ItemModel(),
                CharacterModel = new CharacterModel(),
                OptionModel = new OptionModel(),
                ProductModel = new ProductModel(),
                ReadDramaModel = new ReadDramaModel(),
                ReadTipsModel = new ReadTipsModel(),
                ShopModel = new ShopModel(),
                GalleryModel = new GalleryModel(),
                HomeModel = new HomeModel(),
                BackupModel = new BackupModel()
            );
        }
    }
}
