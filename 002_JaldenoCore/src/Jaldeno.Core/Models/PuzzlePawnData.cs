using System.Collections.Generic;

namespace Jaldeno.Core.Models;

/// <summary>
/// One pawn placed on a puzzle board (template id, cell, level and starting effects).
/// </summary>
public class PuzzlePawnData
{
    public string PawnId { get; set; } = string.Empty;
    public Position Position { get; set; }
    public EvolutionLevel Level { get; set; } = EvolutionLevel.Bronze;
    public bool StartsDead { get; set; }
    public List<PuzzleStatusEffectData> StatusEffects { get; set; } = new();
}
