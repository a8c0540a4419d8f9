namespace Jaldeno.Core.Models;

/// <summary>
/// When no winner was decided, WinnerId and LoserId are null and the two values keep their default
/// of 0.
/// </summary>
public class TiebreakInfo
{
    /// <summary>Winner who was tiebreak-decided (null if no winner).</summary>
    public string? WinnerId { get; set; }
    /// <summary>Loser player (null if no winner).</summary>
    public string? LoserId { get; set; }
    /// <summary>Winner's tiebreak value.</summary>
    public int WinnerValue { get; set; }
    /// <summary>Loser's tiebreak value.</summary>
    public int LoserValue { get; set; }
    /// <summary>Rule used to decide the tiebreak.</summary>
    public string? Rule { get; set; }
}
