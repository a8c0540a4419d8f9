using System.Collections.Generic;
using System.Linq;

namespace Jaldeno.Core.Models;

/// <summary>
/// Tower Defense multiplayer match: one private board per player (on each board the owner
/// plays "player1" against the enemies as "player2"), plus the shared catalogue of sendable enemies.
/// </summary>
public class MultiboardGameState
{
    public string GameId { get; set; } = string.Empty;
    public int TurnNumber { get; set; }
    public GamePhase Phase { get; set; }
    public string? WinnerId { get; set; }

    /// <summary>Each player's board, keyed by player id.</summary>
    public Dictionary<string, GameState> Boards { get; set; } = new();

    public List<TDPlayerState> Players { get; set; } = new();

    public List<TDSendableEnemy> EnemyCatalog { get; set; } = new();

    /// <summary>Counter for the ids of spawned enemy pawns.</summary>
    public int EnemyPawnCounter { get; set; }

    /// <summary>Energy a player gains for each enemy killed on their board.</summary>
    public int KillBonusEnergy { get; set; } = 1;

    public int MaxSendsPerTurn { get; set; } = 3;

    public TDPlayerState? GetPlayerState(string playerId) => Players.FirstOrDefault(p => p.PlayerId == playerId);

    /// <summary>Deep clone: every board and player state is copied.</summary>
    public MultiboardGameState Clone() => new()
    {
        GameId = GameId,
        TurnNumber = TurnNumber,
        Phase = Phase,
        WinnerId = WinnerId,
        Boards = Boards.ToDictionary(kv => kv.Key, kv => kv.Value.Clone()),
        Players = Players.Select(p => p.Clone()).ToList(),
        EnemyCatalog = new List<TDSendableEnemy>(EnemyCatalog),
        EnemyPawnCounter = EnemyPawnCounter,
        KillBonusEnergy = KillBonusEnergy,
        MaxSendsPerTurn = MaxSendsPerTurn
    };
}
