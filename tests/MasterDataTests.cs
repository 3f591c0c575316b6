/*
 * Checks how masters load: from the bundled Resources folder, from MasterServerStandIn with a
 * local cache, and when a download fails. Each load is watched through the LoadMasters stream. On
 * the server path, CountingClient's list of request paths is checked as well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GeneratedCommon.Api;
using Xunit;

namespace BrateVo.DotRike.Game.Tests
{
    public class MasterDataTests
    {
        [Fact]
        public void BundledMastersLoadAndFireLoadMasters()
        {
            var game = Game.Create();
            var fired = 0;
            // Subscribed after Create has already loaded once, so only the load below is counted.
            game.LoadMasters.Subscribe(_ => fired++);

            game.LoadMastersAsync(new OcCommon.Resource.FolderResourceProvider(System.IO.Path.Combine(AppContext.BaseDirectory, "Resources")), game.Serializer, CancellationToken.None).Wait();

            Assert.Equal(1, fired);
            Assert.Equal(6, game.Masters.Dungeons.Count());
            // Folder loads carry no master version.
            Assert.Null(game.MasterVersion);
            // Gift 5's second item points at the same instance the masters hold for item 9.
            Assert.Same(game.Masters.GetItem(9), game.Masters.GetGift(5).Items[1].ItemMaster);
            Assert.Null(game.Masters.GetGift(999));
        }

        /// <summary>Counts the calls it passes on to the master-server stand-in.</summary>
        class CountingClient : MasterServerStandIn
        {
            public readonly List<string> Paths = new List<string>();
            public CountingClient() : base(Game.MastersFolder) { }

            /// <summary>
            /// Records the path before delegating, so calls are counted even if the base call
            /// fails.
            /// </summary>
            public override Task<string> SendAsync(string path, string body, CancellationToken ct)
            {
                Paths.Add(path);
                return base.SendAsync(path, body, ct);
            }
        }

        [Fact]
        public void ServerMastersAreDownloadedOnceAndThenServedFromTheCache()
        {
            var game = Game.Create();
            var client = new CountingClient();
            var fired = 0;
            game.LoadMasters.Subscribe(_ => fired++);

            game.LoadMastersAsync(client, game.Serializer, CancellationToken.None).Wait();
            Assert.Equal(1, fired);
            Assert.Equal(1, game.MasterVersion.Version);
            // The first server load fetches the masters with 18 master/get calls and stores
            // version 1.
            Assert.Equal(18, client.Paths.Count(x => x == "master/get"));
            Assert.Equal(8, game.Masters.Shops.Count());
            Assert.NotNull(game.Masters.GetProduct(9).ShopMaster);

            var next = Game.Reload(game);
            var cached = new CountingClient();
            next.LoadMastersAsync(cached, next.Serializer, CancellationToken.None).Wait();
            // With a cached copy present, only master/version is requested.
            Assert.Equal(new[] { "master/version" }, cached.Paths);
            Assert.Equal(6, next.Masters.Dungeons.Count());

            next.ClearCache();
            next.LoadMastersAsync(cached, next.Serializer, CancellationToken.None).Wait();
            // After ClearCache, the cached client's list gains all 18 downloads again, on top of
            // the earlier version request.
            Assert.Equal(18, cached.Paths.Count(x => x == "master/get"));
        }

        [Fact]
        public void AFailedDownloadFaultsTheTaskAndFiresNothing()
        {
            var game = Game.Create();
            var fired = 0;
            game.LoadMasters.Subscribe(_ => fired++);

            // A folder path that does not exist makes the download fail.
            var task = game.LoadMastersAsync(new MasterServerStandIn("/nonexistent"), game.Serializer, CancellationToken.None);

            Assert.ThrowsAny<Exception>(() => task.Wait());
            Assert.True(task.IsFaulted);
            // The failed task fires no LoadMasters event.
            Assert.Equal(0, fired);
        }
    }
}
