namespace Jaldeno.Core.Logic;

/// <summary>
/// Authoring problems of a puzzle setup, as reported by <see cref="PuzzleSetupRules"/>.
/// </summary>
public enum PuzzleSetupIssueCode
{
    DuplicateChampion,
    SummonWithoutOwner,
    TooManySummons,
    BombMarkWithoutOwner,
    BombMarkOffBoard,
    BombMarkDuplicate
}
