/*
 * Mutable per-duel record for one pawn and its owning player, holding score, team, outcome flags
 * and an optional preselected spell.
 */
namespace Jaldeno.Core.Models;

public class DuelParticipant
{
    public string PawnId { get; set; } = string.Empty;
    public string PlayerId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to -1 rather than 0, so an unassigned team differs from team 0.
    /// </summary>
    public int TeamId { get; set; } = -1;
    public int Score { get; set; }
    public bool Died { get; set; }
    public bool IsWinner { get; set; }
    public bool IsGhost { get; set; }
    public bool HasInvisibility { get; set; }
    public PreselectedSpell? PreselectedSpell { get; set; }
}
