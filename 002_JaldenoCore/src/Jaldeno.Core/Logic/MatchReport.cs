using System.Collections.Generic;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic;

/// <summary>
/// Resumo da partida pra tela de resultado: o estado final, os turnos (onde cada peão estava a
/// cada turno), os momentos de destaque e as estatísticas por peão.
/// </summary>
public class MatchReport
{
    public string GameId { get; set; } = string.Empty;
    public MapDefinition? Map { get; set; }
    public List<string> PlayerIds { get; set; } = new();
    public Dictionary<string, string> PlayerNames { get; set; } = new();
    public string? WinnerId { get; set; }
    public bool IsDraw { get; set; }
    public float DurationSeconds { get; set; }

    /// <summary>Turnos da partida, em ordem (o último é o momento do fim).</summary>
    public List<MatchTurnSnapshot> Snapshots { get; set; } = new();

    /// <summary>
    /// This is the Turn of the last snapshot, not the number of snapshots. Snapshots for turns
    /// 0..40 give 40, not 41. An empty list gives 0.
    /// </summary>
    public int TurnCount => Snapshots.Count == 0 ? 0 : Snapshots[^1].Turn;

    /// <summary>Os maiores destaques (abates em sequência, duelos, ressurreições...), em ordem.</summary>
    public List<MatchMoment> Moments { get; set; } = new();

    /// <summary>Estatísticas por peão, pra escolher quem foi o campeão (o mais marcante dele).</summary>
    public List<MatchChampionStats> Champions { get; set; } = new();

    /// <summary>
    /// Linear search that returns the first entry with this PawnId, or null if there is none.
    /// </summary>
    public MatchChampionStats? FindChampion(string pawnId)
    {
        for (int i = 0; i < Champions.Count; i++)
            if (Champions[i].PawnId == pawnId) return Champions[i];
        return null;
    }

    /// <summary>
    /// Returns the first listed id that differs. With an empty list, or when every entry equals
    /// playerId, it returns null.
    /// </summary>
    public string? OtherPlayer(string playerId)
    {
        for (int i = 0; i < PlayerIds.Count; i++)
            if (PlayerIds[i] != playerId) return PlayerIds[i];
        return null;
    }
}

public class MatchTurnSnapshot
{
    public int Turn { get; set; }
    public Dictionary<string, int> Energy { get; set; } = new();
    public List<MatchReportPawn> Pawns { get; set; } = new();
}

/// <summary>Tudo visível de um peão num turno: vida, nível, pele, magias, posição.</summary>
public class MatchReportPawn
{
    public string Id { get; set; } = string.Empty;
    public string Template { get; set; } = string.Empty;
    public string PlayerId { get; set; } = string.Empty;
    /// <summary>
    /// Starts at 1, not 0, when not set.
    /// </summary>
    public int Level { get; set; } = 1;
    public bool IsAlive { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public bool IsKing { get; set; }
    public bool IsSummon { get; set; }
    public bool IsShadow { get; set; }
    public string SkinId { get; set; } = string.Empty;
    public int DuelScore { get; set; }
    public int Mobility { get; set; }
    public bool WinsAllDuels { get; set; }
    /// <summary>Magias do peão como estavam no turno.</summary>
    public List<MatchReportSpell> Spells { get; set; } = new();

    /// <summary>
    /// A new Position is built from X and Y on every read.
    /// </summary>
    public Position Position => new Position(X, Y);
}

public class MatchReportSpell
{
    public string Id { get; set; } = string.Empty;
    public SpellType Type { get; set; }
    public bool Unlocked { get; set; }
    public int Range { get; set; }
    public int AreaWidth { get; set; }
    public int AreaHeight { get; set; }
    public SpellShape Shape { get; set; }
    public bool NoDamage { get; set; }
    public bool IsPassive { get; set; }
    public bool CasterMovesToTarget { get; set; }
}

/// <summary>
/// Um momento do replay: algo que aconteceu num turno, com quem causou, quem sofreu e onde.
/// </summary>
public class MatchMoment
{
    public int Turn { get; set; }
    public MatchMomentKind Kind { get; set; }
    public string? ActorId { get; set; }
    public string? ActorTemplate { get; set; }
    public string? ActorPlayerId { get; set; }
    public string? TargetId { get; set; }
    public string? TargetTemplate { get; set; }
    public string? TargetPlayerId { get; set; }
    public string? Detail { get; set; }
    /// <summary>Nível do personagem em foco (quem causou ou caiu no momento).</summary>
    public int Level { get; set; }
    public Position? At { get; set; }
}

/// <summary>Números por peão da partida (quem brilhou e quem foi de figurante).</summary>
public class MatchChampionStats
{
    public string PawnId { get; set; } = string.Empty;
    public string Template { get; set; } = string.Empty;
    public string PlayerId { get; set; } = string.Empty;
    public string SkinId { get; set; } = string.Empty;
    /// <summary>
    /// Starts at 1, not 0, when not set.
    /// </summary>
    public int Level { get; set; } = 1;
    public bool IsKing { get; set; }
    public bool IsSummon { get; set; }
    public bool IsShadow { get; set; }
    /// <summary>
    /// Defaults to true, so a pawn with no recorded death stays alive.
    /// </summary>
    public bool Alive { get; set; } = true;
    public int Kills { get; set; }
    public int Deaths { get; set; }
    public int DuelsWon { get; set; }
    public int DuelsLost { get; set; }
    public int Energy { get; set; }
    public int Spells { get; set; }
    public int Evolves { get; set; }
    public int Revived { get; set; }
}
