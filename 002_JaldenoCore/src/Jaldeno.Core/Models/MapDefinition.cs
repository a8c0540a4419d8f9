using System;
using System.Collections.Generic;


namespace Jaldeno.Core.Models;

/// <summary>
/// Defines a map with tiles, spawn points, and equipment for a match
/// </summary>
public class MapDefinition
{
    /// <summary>Unique map identifier</summary>
    public string MapId { get; set; } = "default";
    
    /// <summary>Display name</summary>
    public string Name { get; set; } = "Default Map";
    
    /// <summary>Grid width</summary>
    public int Width { get; set; } = 10;
    
    /// <summary>Grid height</summary>
    public int Height { get; set; } = 10;
    
    /// <summary>Tile data (1D array, row-major order)</summary>
    public int[] Tiles { get; set; }
    
    /// <summary>Spawn points for all teams</summary>
    public List<SpawnPoint> SpawnPoints { get; set; } = new();
    
    /// <summary>Energy tile spawn locations</summary>
    public List<Position> EnergySpawnLocations { get; set; } = new();
    
    /// <summary>Energy gained from energy tiles</summary>
    public int EnergyTileValue { get; set; } = 4;
    

    
    public MapDefinition()
    {
        // Initialize with default tiles (all valid movement)
        InitializeDefaultTiles();
    }
    
    public MapDefinition(int width, int height) 
    {
        // Dimensions must be set before allocation, since the array length is Width * Height.
        Width = width;
        Height = height;
        InitializeDefaultTiles();
    }
    
    private void InitializeDefaultTiles()
    {
        Tiles = new int[Width * Height];
        for (int i = 0; i < Tiles.Length; i++)
        {
            Tiles[i] = (int)TileType.Normal;
        }
    }
    
    /// <summary>Get tile type at position (bounds-checked)</summary>
    public TileType GetTile(int x, int y)
    {
        if (x < 0 || x >= Width || y < 0 || y >= Height)
        {
            // Off-grid reads return Hole, so callers can probe neighbours without their own bounds
            // checks.
            return TileType.Hole; // Outside map = hole
        }

        // Row-major indexing: on a width-10 map, (3, 2) is index 23.
        int index = y * Width + x;
        // Width, Height and Tiles can be set separately, so the array may not match Width *
        // Height; an index past its end reads as Hole.
        if (index < 0 || index >= Tiles.Length)
        {
            return TileType.Hole;
        }

        return (TileType)Tiles[index];
    }
    
    /// <summary>Get tile type at position</summary>
    public TileType GetTile(Position pos) => GetTile(pos.X, pos.Y);
    
    /// <summary>Set tile type at position</summary>
    public void SetTile(int x, int y, TileType type)
    {
        // Off-grid writes are silently ignored.
        if (x < 0 || x >= Width || y < 0 || y >= Height)
            return;
        
        Tiles[y * Width + x] = (int)type;
    }
    
    /// <summary>Check if position is walkable</summary>
    public bool IsWalkable(Position pos) => IsWalkable(pos.X, pos.Y);
    
    /// <summary>Check if position is walkable</summary>
    public bool IsWalkable(int x, int y)
    {
        if (x < 0 || x >= Width || y < 0 || y >= Height)
            return false;
        
        // Every tile type except Hole counts as walkable.
        return GetTile(x, y) != TileType.Hole;
    }
    
    /// <summary>Get spawn points for a specific team</summary>
    public List<SpawnPoint> GetTeamSpawnPoints(int teamIndex)
    {
        var result = new List<SpawnPoint>();
        foreach (var sp in SpawnPoints)
        {
            if (sp.TeamIndex == teamIndex)
                result.Add(sp);
        }
        return result;
    }
    
    /// <summary>Get king spawn for a team</summary>
    public SpawnPoint? GetKingSpawn(int teamIndex)
    {
        foreach (var sp in SpawnPoints)
        {
            // If a team has several king spawns, the first in list order wins.
            if (sp.TeamIndex == teamIndex && sp.IsKingSpawn)
                return sp;
        }
        return null;
    }
    
    /// <summary>Get pawn spawn points for a team, ordered by SpawnOrder</summary>
    public List<SpawnPoint> GetPawnSpawns(int teamIndex)
    {
        var result = new List<SpawnPoint>();
        foreach (var sp in SpawnPoints)
        {
            if (sp.TeamIndex == teamIndex && !sp.IsKingSpawn)
                result.Add(sp);
        }
        // List.Sort is not stable, so spawns with equal SpawnOrder may come out in any order.
        result.Sort((a, b) => a.SpawnOrder.CompareTo(b.SpawnOrder));
        return result;
    }
    
    /// <summary>Check if map supports the specified player count (checks distinct teams with king spawn)</summary>
    public bool SupportsPlayerCount(int playerCount)
    {
        int distinctKingTeams = 0;
        var seen = new HashSet<int>();
        foreach (var sp in SpawnPoints)
        {
            // A team with several king spawns counts once, and extra teams beyond playerCount
            // still pass.
            if (sp.IsKingSpawn && !seen.Contains(sp.TeamIndex))
            {
                seen.Add(sp.TeamIndex);
                distinctKingTeams++;
            }
        }
        return distinctKingTeams >= playerCount;
    }
    
    /// <summary>Check if any spawn point uses 90/270 rotation (requires square map)</summary>
    public bool RequiresSquare()
    {
        foreach (var sp in SpawnPoints)
        {
            // Double modulo maps any integer into 0..3, negatives included: -1 becomes 3 and 5
            // becomes 1.
            int steps = ((sp.RotationSteps % 4) + 4) % 4;
            if (steps == 1 || steps == 3) return true;
        }
        return false;
    }

    /// <summary>Get rotation steps for a team's king (used to rotate entire team)</summary>
    public int GetRotationSteps(int teamIndex)
    {
        var kingSpawn = GetKingSpawn(teamIndex);
        // A team without a king spawn gets rotation 0.
        return kingSpawn?.RotationSteps ?? 0;
    }
    
    /// <summary>Get a deep copy of this map</summary>
    public MapDefinition Clone()
    {
        // The initializer replaces the default tile array with a new one sized to this map's. The
        // lists are new, so adding or removing items in the clone leaves this map's lists
        // unchanged.
        var clone = new MapDefinition
        {
            MapId = this.MapId,
            Name = this.Name,
            Width = this.Width,
            Height = this.Height,
            Tiles = new int[this.Tiles.Length],
            SpawnPoints = new List<SpawnPoint>(this.SpawnPoints),
            EnergySpawnLocations = new List<Position>(this.EnergySpawnLocations),
            EnergyTileValue = this.EnergyTileValue
        };

        Array.Copy(this.Tiles, clone.Tiles, this.Tiles.Length);
        return clone;
    }
}
