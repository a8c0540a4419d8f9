using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Linq;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Models;

/// <summary>
/// GameState - complete snapshot of the game
/// </summary>
public class GameState
{
    public string GameId { get; set; } = string.Empty;
    public int BoardWidth { get; set; } = 10;
    public int BoardHeight { get; set; } = 10;
    public string MapId { get; set; } = "default"; // Identifier of the map used
    
    // Pseudo-identifiant de SPECTATEUR (jamais le PlayerId d'un vrai joueur).
    public const string SpectatorPseudoPlayerId = "__spectator__";

    // Entities
    public List<Player> Players { get; set; } = new();
    /// <summary>
    /// Dead pawns stay in this list. The lookups below filter on IsAlive, except GetKing.
    /// </summary>
    public List<Pawn> Pawns { get; set; } = new();
    public List<EnergyPickup> EnergyPickups { get; set; } = new();
    public List<TileEffect> TileEffects { get; set; } = new();

    // Sorts retardés en attente (coups restants + case ciblée).
    public List<PendingDelayedSpell> PendingDelayedSpells { get; set; } = new();

    // Marques posées (une par poseur).
    public List<BombMark> BombMarks { get; set; } = new();

    // Game state
    public GamePhase Phase { get; set; }
    public int TurnNumber { get; set; }
    public int TurnDurationSeconds { get; set; } = 45;
    public long TurnDeadlineUtc { get; set; }
    public bool NoTurnLimit { get; set; }
    public int MaxPlaySeconds { get; set; }
    public long PlayStartedUtc { get; set; }

    // Nombre de pions par joueur
    public int PawnsPerPlayer { get; set; } = 5;

    // Map (generated at game start)
    public MapDefinition? Map { get; set; }

    // Draft
    public DraftState? Draft { get; set; }

    // Type de partie (classement, amicale, tournoi).
    public MatchType MatchType { get; set; }

    // Identifiants des donnees de tournoi quand MatchType == Tournament.
    public string? TournamentId { get; set; }
    public string? TournamentMatchId { get; set; }

    // Mode de jeu (1v1, 2v2 en equipes ou Team-Death-Match)
    public GameMode Mode { get; set; } = GameMode.Duel;

    // Mode défense (tower defense).
    public bool IsTowerDefense { get; set; } = false;

    // Desactive le revenu passif.
    public bool DisablePassiveIncome { get; set; } = false;

    // Results
    public string? WinnerId { get; set; }
    /// <summary>
    /// -1 means no winning team.
    /// </summary>
    public int WinnerTeamId { get; set; } = -1;
    public bool IsDraw { get; set; }

    // Helper methods
    public Pawn? GetPawnAt(Position pos)
    {
        foreach (var p in Pawns)
        {
            // Returns only the first living pawn in list order. A cell can hold several, so use
            // GetPawnsAt for those.
            if (p.IsAlive && p.Position == pos)
                return p;
        }
        return null;
    }

    /// <summary>
    /// Yields every living pawn standing on a cell — a cell can host several
    /// pawns, so any "cell occupied?" / path / target check must use this (or
    /// GetPawnAt), never Pawns.Any(p =&gt; p.Position == pos) which misses stacks.
    /// </summary>
    public IEnumerable<Pawn> GetPawnsAt(Position pos)
    {
        // Indexed and lazy: each step reads Pawns as it is at that moment.
        for (int i = 0; i < Pawns.Count; i++)
        {
            var p = Pawns[i];
            if (p.IsAlive && p.Position == pos)
                yield return p;
        }
    }

    public IEnumerable<Pawn> GetPlayerPawns(string playerId)
    {
        foreach (var p in Pawns)
        {
            if (p.PlayerId == playerId && p.IsAlive)
                yield return p;
        }
    }

    public Pawn? GetKing(string playerId)
    {
        for (int i = 0; i < Pawns.Count; i++)
        {
            var p = Pawns[i];
            // Returns the king even when it is dead, unlike the other pawn lookups.
            if (p.PlayerId == playerId && p.IsKing) return p;
        }
        return null;
    }

    /// <summary>Tile under a cell (Normal inside a board without map, Hole outside).</summary>
    public TileType GetTileAt(Position pos)
    {
        // With a map, tiles and bounds come from Map. BoardWidth and BoardHeight apply only
        // without one.
        if (Map != null) return Map.GetTile(pos);
        return IsInBounds(pos) ? TileType.Normal : TileType.Hole;
    }

    public bool IsValidPosition(Position pos)
    {
        // With a map, walkability decides. Without one, any in-bounds cell is valid.
        if (Map != null) return Map.IsWalkable(pos);
        return pos.X >= 0 && pos.X < BoardWidth && pos.Y >= 0 && pos.Y < BoardHeight;
    }

    /// <summary>
    /// Check if position is within bounds (ignoring obstacles)
    /// </summary>
    public bool IsInBounds(Position pos)
    {
        if (Map != null)
            return pos.X >= 0 && pos.X < Map.Width && pos.Y >= 0 && pos.Y < Map.Height;
        return pos.X >= 0 && pos.X < BoardWidth && pos.Y >= 0 && pos.Y < BoardHeight;
    }
    
    /// <summary>
    /// Get player by ID
    /// </summary>
    public Player? GetPlayer(string playerId)
    {
        return Players.FirstOrDefault(p => p.Id == playerId);
    }
    
    /// <summary>
    /// Check if two players are allies (same team)
    /// In 1v1, nobody is allied (each player is their own team)
    /// In Teams mode, same team = ally
    /// </summary>
    public bool AreAllies(string playerId1, string playerId2)
    {
        if (playerId1 == playerId2) return true; // A pawn is always an ally of itself
        // Only Teams2v2 has allies. In every other mode, FFA and TeamsDeathMatch included, a
        // player is allied only with itself.
        if (Mode != GameMode.Teams2v2) return false; // In 1v1, nobody is allied
        var p1 = GetPlayer(playerId1);
        var p2 = GetPlayer(playerId2);
        if (p1 == null || p2 == null) return false;
        // TeamId -1 means no team, so two teamless players are never allies.
        return p1.TeamId >= 0 && p1.TeamId == p2.TeamId;
    }
    
    /// <summary>
    /// Check if two players are enemies (different team)
    /// In 1v1, everyone is an enemy (except self)
    /// In Teams mode, different team = enemy
    /// </summary>
    public bool AreEnemies(string playerId1, string playerId2)
    {
        // A player is never its own enemy. Unknown ids count as enemies.
        return !AreAllies(playerId1, playerId2);
    }
    
    // Joueurs ACTIFS (non éliminés).
    [JsonIgnore]
    public int ActivePlayerCount => Players.Count(p => !p.IsEliminated);

    [JsonIgnore]
    public IEnumerable<Player> ActivePlayers => Players.Where(p => !p.IsEliminated);

    /// <summary>
    /// Get all player IDs of a team
    /// </summary>
    public List<string> GetTeamPlayerIds(int teamId)
    {
        // Includes eliminated players.
        return Players.Where(p => p.TeamId == teamId).Select(p => p.Id).ToList();
    }

    /// <summary>
    /// Deep clone for snapshots
    /// </summary>
    public GameState Clone()
    {
        return Clone(shareMapAndDraft: false);
    }

    /// <summary>
    /// <paramref name="shareMapAndDraft"/> = vrai pour partager Map et Draft
    /// par référence au lieu de les cloner (snapshots qui ne les modifient pas).
    /// </summary>
    public GameState Clone(bool shareMapAndDraft)
    {
        // Every field must be listed here, or snapshots reset it to its default. When
        // shareMapAndDraft is true, edits to the clone's Map or Draft reach the original.
        return new GameState
        {
            GameId = this.GameId,
            TurnNumber = this.TurnNumber,
            Phase = this.Phase,
            BoardWidth = this.BoardWidth,
            BoardHeight = this.BoardHeight,
            MapId = this.MapId,
            Map = shareMapAndDraft ? this.Map : this.Map?.Clone(),
            Players = this.Players.Select(p => p.Clone()).ToList(),
            Pawns = this.Pawns.Select(p => p.Clone()).ToList(),
            EnergyPickups = this.EnergyPickups.Select(e => e.Clone()).ToList(),
            TileEffects = this.TileEffects.Select(t => t.Clone()).ToList(),
            PendingDelayedSpells = this.PendingDelayedSpells.Select(d => d.Clone()).ToList(),
            BombMarks = this.BombMarks.Select(b => b.Clone()).ToList(),
            Draft = shareMapAndDraft ? this.Draft : this.Draft?.Clone(),
            TurnDurationSeconds = this.TurnDurationSeconds,
            TurnDeadlineUtc = this.TurnDeadlineUtc,
            NoTurnLimit = this.NoTurnLimit,
            MaxPlaySeconds = this.MaxPlaySeconds,
            PlayStartedUtc = this.PlayStartedUtc,
            MatchType = this.MatchType,
            TournamentId = this.TournamentId,
            TournamentMatchId = this.TournamentMatchId,
            Mode = this.Mode,
            IsTowerDefense = this.IsTowerDefense,
            DisablePassiveIncome = this.DisablePassiveIncome,
            PawnsPerPlayer = this.PawnsPerPlayer,
            WinnerId = this.WinnerId,
            WinnerTeamId = this.WinnerTeamId,
            IsDraw = this.IsDraw
        };
    }

}
