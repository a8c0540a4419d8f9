using System.Collections.Generic;

namespace Jaldeno.Core.Models;

/// <summary>
/// A stored puzzle: the board, both teams as placed, the budgets, the goals and the
/// recorded solution (the player's actions, one entry per turn).
/// </summary>
public class PuzzleData
{
    public string PuzzleId { get; set; } = string.Empty;
    public string? DisplayName { get; set; }

    public int GridWidth { get; set; }
    public int GridHeight { get; set; }

    /// <summary>Tiles of the board, row-major (index = y * GridWidth + x).</summary>
    public List<TileType> Tiles { get; set; } = new();

    /// <summary>Energy placed on each energy tile. 0 = the map default.</summary>
    public int OrbsPerEnergyTile { get; set; }

    public List<PuzzlePawnData> PlayerPawns { get; set; } = new();
    public List<PuzzlePawnData> EnemyPawns { get; set; } = new();
    public List<PuzzleBombMarkData> BombMarks { get; set; } = new();

    public int PlayerStartEnergy { get; set; }
    public int EnemyStartEnergy { get; set; }

    /// <summary>Pawns the player may act with per turn. 0 = the default (3).</summary>
    public int ActionsPerTurn { get; set; }

    /// <summary>Pawns the enemy may act with per turn (1-3); otherwise the player's budget.</summary>
    public int ActionsPerTurnBot { get; set; }

    /// <summary>Goals of the puzzle. Null = kill the enemy king.</summary>
    public List<PuzzleWinRuleData>? WinConditions { get; set; }

    /// <summary>The recorded solution: the player's actions, one entry per turn.</summary>
    public List<PlayerActions> BestSolution { get; set; } = new();
}
