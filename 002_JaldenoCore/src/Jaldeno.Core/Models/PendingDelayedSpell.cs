using System.Text.Json;

namespace Jaldeno.Core.Models;

/// <summary>
/// Sort retardé en attente : lanceur, sort, case ciblée et nombre de tours
/// restants avant déclenchement.
/// </summary>
public class PendingDelayedSpell
{
    public string CasterId { get; set; } = string.Empty;
    public string SpellId { get; set; } = string.Empty;
    public Position TargetPosition { get; set; }
    /// <summary>
    /// Turns left before the spell triggers.
    /// </summary>
    public int TurnsRemaining { get; set; }

    // Position du poseur AU LANCEMENT.
    public Position CasterPosition { get; set; }

    // Stash managers: cover the target tile without revealing it.
    public bool IsTargetHidden { get; set; }

    /// <summary>
    /// Both positions are struct copies, so the clone is independent of the original.
    /// </summary>
    public PendingDelayedSpell Clone() => new()
    {
        CasterId = CasterId,
        SpellId = SpellId,
        TargetPosition = TargetPosition,
        TurnsRemaining = TurnsRemaining,
        CasterPosition = CasterPosition,
        IsTargetHidden = IsTargetHidden
    };
}
