namespace Jaldeno.Core.Models;

/// <summary>
/// One goal of a puzzle.
/// </summary>
public class PuzzleWinRuleData
{
    public PuzzleWinConditionType Condition { get; set; }
}
