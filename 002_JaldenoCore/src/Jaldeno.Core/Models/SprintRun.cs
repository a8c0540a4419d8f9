using System;
using System.Collections.Generic;

namespace Jaldeno.Core.Models;

/// <summary>
/// Aggregate of a Sprint run.
/// </summary>
public class SprintRun
{
    /// <summary> UUID identifying the run. </summary>
    public string RunId { get; set; } = string.Empty;

    public string UserId { get; set; } = string.Empty;
    /// <summary>
    /// Username is stored as a copy next to UserId, and nothing here keeps the two in sync.
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary> Accumulated game score for the run. </summary>
    public int Score { get; set; }

    /// <summary> Total real-time seconds the run lasted. </summary>
    public int DurationSeconds { get; set; }

    /// <summary>
    /// DurationSeconds is stored separately and not derived from EndedAt, because no start time is
    /// kept.
    /// </summary>
    public DateTime EndedAt { get; set; }

    /// <summary>
    /// One entry per puzzle played. Each entry's own Attempts counter starts at 1, so an entry
    /// stands for at least one try.
    /// </summary>
    public List<SprintPuzzleAttempt> Attempts { get; set; } = new();
}

/// <summary>
/// One puzzle attempt within a <see cref="SprintRun"/>.
/// </summary>
public class SprintPuzzleAttempt
{
    /// <summary> Id of the <see cref="PuzzleModel"/> this attempt was played on. </summary>
    public string PuzzleId { get; set; } = string.Empty;

    /// <summary> Difficulty value the <see cref="PuzzleModel"/> carried. </summary>
    public int Difficulty { get; set; }

    /// <summary> True if the player met the puzzle's win condition. </summary>
    public bool Success { get; set; }

    /// <summary> Number of attempts made on this puzzle. </summary>
    public int Attempts { get; set; } = 1;

    /// <summary> Turn count observed for this puzzle within the run. </summary>
    public int Turns { get; set; }

    /// <summary> <see cref="PuzzleModel.Title"/> at the time of the run. </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary> <see cref="PuzzleModel.Author"/> at the time of the run. </summary>
    public string Author { get; set; } = string.Empty;

    /// <summary> Target difficulty metric of the puzzle. </summary>
    public int TargetDifficulty { get; set; }

    /// <summary> Wall-clock seconds spent on THIS puzzle within the run. </summary>
    public float SolveSeconds { get; set; }

    /// <summary> Snapshot of <see cref="PuzzleModel.Objective"/>.</summary>
    public int Objective { get; set; } = -1;
}
