// Stand-in for the game's master server (not rebuilt): answers the master-version and get-masters
// calls from a folder of master files, MasterVersion.json and one <table>.json per table.
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GeneratedCommon.Api;

namespace GeneratedCommon.Api
{
    public class MasterServerStandIn : ApiClientBase
    {
        readonly string _folder;

        public MasterServerStandIn(string folder)
        {
            _folder = folder;
        }

        public override Task<string> SendAsync(string path, string body, CancellationToken ct)
        {
            var version = File.ReadAllText(Path.Combine(_folder, "MasterVersion.json"));
            switch (path)
            {
                case "master/version":
                    return Task.FromResult("{\"MasterVersion\":" + version + "}");
                case "master/get":
                    var masterId = JsonDocument.Parse(body).RootElement.GetProperty("MasterId").GetInt32();
                    var table = JsonDocument.Parse(version).RootElement.GetProperty("Tables")[masterId - 1].GetString();
                    return File.ReadAllTextAsync(Path.Combine(_folder, table + ".json"), ct);
                default:
                    throw new InvalidOperationException("unknown path: " + path);
            }
        }
    }
}
