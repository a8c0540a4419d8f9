namespace Jaldeno.Core.Models;

/// <summary>
/// A status effect a puzzle pawn starts with.
/// </summary>
public class PuzzleStatusEffectData
{
    public StatusEffectType Type { get; set; }
    public int Value { get; set; }
    public int RemainingTurns { get; set; }

    /// <summary>Pawn that applied it, as <c>player|enemy:pawnId:index</c> (index in that team's list).</summary>
    public string? SourcePawnRef { get; set; }
}
