/*
 * Builds GameModel instances for the tests, each on its own temporary folder holding Storage and
 * Cache subfolders. Each build loads the bundled masters and then the saved progress. A dictionary
 * maps each model to its folder, so Reload and Dir work from the model a test already holds.
 */
using System;
using System.IO;
using System.Threading;
using GeneratedCommon.Serialization.Json;
using OcCommon.Resource;
using OcCommon.Storage;
using BrateVo.DotRike.Game;

namespace BrateVo.DotRike.Game.Tests
{
    /// <summary>A GameModel wired as the example wires it, in a temporary folder.</summary>
    static class Game
    {
        public const string Key = "test-key";
        public static string MastersFolder => Path.Combine(AppContext.BaseDirectory, "Resources", "Masters");

        public static GameModel Create(string dir = null)
        {
            // Each call without a folder gets a fresh Guid-named one, so tests do not share saved
            // state.
            dir ??= Path.Combine(Path.GetTempPath(), "dotrike-tests", Guid.NewGuid().ToString("N"));
            var game = new GameModel(new FolderStorage(Path.Combine(dir, "Storage")), new FolderStorage(Path.Combine(dir, "Cache")), new JsonSerializerFactory(), Key);
            // Blocks on the load so the masters are ready before LoadSyncResult reads the saved
            // progress.
            game.LoadMastersAsync(new FolderResourceProvider(Path.Combine(AppContext.BaseDirectory, "Resources")), game.Serializer, CancellationToken.None).Wait();
            game.LoadSyncResult();
            // Reloaded models are registered too, so Reload can be chained.
            Dirs[game] = dir;
            return game;
        }

        /// <summary>A new GameModel on the same storage and key, as at the next start.</summary>
        public static GameModel Reload(GameModel game) => Create(Dirs[game]);

        public static string Dir(GameModel game) => Dirs[game];

        /// <summary>
        /// Keys are model instances. Entries are never removed, so each created model stays
        /// referenced for the whole test run.
        /// </summary>
        static readonly System.Collections.Concurrent.ConcurrentDictionary<GameModel, string> Dirs = new System.Collections.Concurrent.ConcurrentDictionary<GameModel, string>();

        /// <summary>
        /// Builds a finished run for the given dungeon with character 1. DungeonMaster is resolved
        /// from the loaded masters so it matches the id.
        /// </summary>
        public static AdventureResult Result(GameModel game, int dungeonMasterId, int floor = 1, int gold = 10) => new AdventureResult
        {
            DungeonMasterId = dungeonMasterId,
            DungeonMaster = game.Masters.GetDungeon(dungeonMasterId),
            CharacterMasterId = 1,
            CompletedFloorNumber = floor,
            Gold = gold,
        };
    }
}
