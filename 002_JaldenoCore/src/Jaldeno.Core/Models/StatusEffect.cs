/*
 * Records one effect on a pawn: its kind, its strength, the turns it has left, and the spell and
 * pawn that caused it. Clone returns a field-by-field copy.
 */
using System;

namespace Jaldeno.Core.Models;

/// <summary>
/// A status effect applied to a pawn during combat
/// </summary>
public class StatusEffect
{
    public StatusEffectType Type { get; set; }
    public int Value { get; set; }
    public int RemainingTurns { get; set; }
    public string SourceSpellId { get; set; } = string.Empty;
    public string SourcePawnId { get; set; } = string.Empty;
    public StatusEffect Clone() => new()
    {
        Type = this.Type,
        Value = this.Value,
        RemainingTurns = this.RemainingTurns,
        SourceSpellId = this.SourceSpellId,
        SourcePawnId = this.SourcePawnId
    };
}
