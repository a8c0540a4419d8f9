/*
 * Finds map definitions in a JSON file at the first existing path among a fixed set of relative
 * paths, then picks maps by id or by game mode. Both lookups go through Load, so the first
 * successful read is cached and reused by later calls. When no file is found, nothing is cached,
 * so the search runs again on the next call.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.IO;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Data
{
    public class MapExportData
    {
        public string? Version { get; set; }
        public string? ExportedAt { get; set; }
        public List<MapDefinition> Maps { get; set; } = new();
    }

    public static class MapDataLoader
    {
        private static MapExportData? _cachedData;

        public static MapExportData? Load()
        {
            if (_cachedData != null) return _cachedData;

            // Paths resolve against the process's current working directory and are tried in this
            // order.
            var searchPaths = new[]
            {
                "Shared/Data/maps.json",
                "Data/maps.json",
                "../Shared/Data/maps.json",
                "maps.json"
            };

            foreach (var path in searchPaths)
            {
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    // Property names match case-insensitively, so "mapId" in the JSON still fills
                    // MapId.
                    _cachedData = JsonSerializer.Deserialize<MapExportData>(json,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    return _cachedData;
                }
            }

            return null;
        }

        public static MapDefinition? GetMap(string mapId)
        {
            var data = Load();
            // Returns the first map whose id matches exactly, or null if there is no data or no
            // match.
            return data?.Maps?.Find(m => m.MapId == mapId);
        }

        public static MapDefinition? GetMapForMode(GameMode mode)
        {
            var data = Load();
            if (data == null) return null;

            switch (mode)
            {
                case GameMode.Singleplayer:
                case GameMode.Assimilate:
                case GameMode.Manual:
                    // Example: with no "default_4p" map, an id such as "arena_4p" is picked as the
                    // first id containing "4p"; if no id has "4p", the result is null.
                    var normalMap = data.Maps.Find(m => m.MapId == "default_4p");
                    if (normalMap == null)
                        normalMap = data.Maps.Find(m => m.MapId.Contains("4p"));
                    return normalMap;

                case GameMode.TDMultiplayer:
                    var tdMap = data.Maps.Find(m => m.MapId == "Map_TD");
                    if (tdMap == null)
                        tdMap = data.Maps.Find(m => m.MapId.Contains("TD"));
                    return tdMap;

                default:
                    var def = data.Maps.Find(m => m.MapId == "default");
                    // If there is no "default" map, the first map in the list is used; an empty
                    // list gives null.
                    if (def == null && data.Maps.Count > 0) def = data.Maps[0];
                    return def;
            }
        }
    }
}
