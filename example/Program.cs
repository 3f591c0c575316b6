// The host's part, in short: what the game's screens do to start the model and record a run.
// Usage: dotnet run --project example [save directory]
using System;
using System.IO;
using System.Linq;
using System.Threading;
using GeneratedCommon.Serialization.Json;
using OcCommon.Resource;
using OcCommon.Storage;
using BrateVo.DotRike;
using BrateVo.DotRike.Game;

var dir = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "save");
var game = new GameModel(new FolderStorage(Path.Combine(dir, "Storage")), new FolderStorage(Path.Combine(dir, "Cache")),
    new JsonSerializerFactory(), "example-aes-key");
await game.LoadMastersAsync(new FolderResourceProvider(Path.Combine(AppContext.BaseDirectory, "Resources")), game.Serializer, CancellationToken.None);
game.LoadSyncResult();

// One run in the first normal dungeon, as the dungeon screen reports it.
var dungeon = game.DungeonModel.DungeonItems.First(x => x.IsNormal);
game.DungeonModel.AddAdventureResult(DungeonResultType.Result, new AdventureResult
{
    DungeonMasterId = dungeon.Id,
    DungeonMaster = dungeon,
    CharacterMasterId = game.CharacterModel.LatestSelectedCharacterId,
    CompletedFloorNumber = 3,
    Gold = 120,
    ReplayDataFileNamePrefix = Guid.NewGuid().ToString("N"),
});

foreach (var item in game.DungeonModel.DungeonItems)
{
    var achievements = string.Join(", ", item.Achievement.Select(x => x.Key + "=" + x.Value));
    Console.WriteLine($"{item.Name} (id {item.Id}): unlocked={item.IsUnlocked}, {achievements}");
}
Console.WriteLine($"Gold: {game.ItemModel.Gold.Item}");
foreach (var result in game.DungeonModel.BestAdventureResult)
{
    Console.WriteLine($"Best in dungeon {result.DungeonMasterId}: floor {result.CompletedFloorNumber}, gold {result.Gold}");
}
