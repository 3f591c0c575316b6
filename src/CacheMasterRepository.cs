using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GeneratedCommon.Api;
using GeneratedCommon.Serialization;
using GeneratedCommon.Serialization.Json;
using OcCommon.Storage;
using BrateVo.DotRike.DataModels;

namespace BrateVo.DotRike.Game
{
    /// <summary>Masters downloaded from the master server and kept in a cache folder.</summary>
    public class CacheMasterRepository : MasterRepository
    {
        const string VersionKey = "Version";

        readonly InitApi _api;
        readonly IStorage _storage;
        readonly ISerializerFactory _serializer;
        readonly Func<int, GetMastersOption> _optionFactory;

        public CacheMasterRepository(InitApi api, IStorage storage, ISerializerFactory serializer, Func<int, GetMastersOption> optionFactory)
        {
            _api = api;
            _storage = storage;
            _serializer = serializer;
            _optionFactory = optionFactory;
        }

        /// <summary>
        /// A table cached at this version is read from the cache; any other is downloaded (its master id
        /// is its place in the version's tables, from 1) and cached. A cache of another version is
        /// cleared first.
        /// </summary>
        public async Task LoadAllAsync(MasterVersion version)
        {
            var cache = new LocalFolderKeyValueStorage(_storage);
            if (cache.Read(VersionKey) != version.Version.ToString())
            {
                _storage.DeleteAll();
                cache.Write(VersionKey, version.Version.ToString());
            }

            var tables = new List<string>();
            for (int i = 0; i < version.Tables.Length; i++)
            {
                var table = cache.Read(version.Tables[i]);
                if (table == null)
                {
                    table = await _api.GetMastersAsync(_optionFactory(i + 1), CancellationToken.None);
                    cache.Write(version.Tables[i], table);
                }
                tables.Add(table);
            }

            Load(version.Tables, tables, _serializer);
        }
    }

    /// <summary>The master server's calls.</summary>
    public class InitApi
    {
        static readonly ISerializerFactory Serializer = new JsonSerializerFactory();
        readonly ApiClientBase _client;

        public InitApi(ApiClientBase client)
        {
            _client = client;
        }

        public async Task<GetMasterVersionResponse> GetMasterVersionAsync(CancellationToken ct)
        {
            return Serializer.DeserializeFromString<GetMasterVersionResponse>(await _client.SendAsync("master/version", null, ct));
        }

        /// <summary>One table's JSON text.</summary>
        public Task<string> GetMastersAsync(GetMastersOption option, CancellationToken ct)
        {
            return _client.SendAsync("master/get", Serializer.SerializeToString(option), ct);
        }
    }

    public class GetMasterVersionResponse
    {
        public MasterVersion MasterVersion { get; set; }
    }

    public class GetMastersOption
    {
        /// <param name="language">Null asks for the server's default language.</param>
        public GetMastersOption(int masterId, string language)
        {
            MasterId = masterId;
            Language = language;
        }

        public int MasterId { get; }
        public string Language { get; }
    }
}
