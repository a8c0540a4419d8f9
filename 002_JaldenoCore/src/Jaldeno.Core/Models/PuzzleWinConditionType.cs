namespace Jaldeno.Core.Models;

public enum PuzzleWinConditionType
{
    KillEnemyKing,
    KillAllEnemyChampions,
    DontLoseAnyPawn,
    SurviveNTurns,
    CollectNOrbs
}
