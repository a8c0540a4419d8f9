using Jaldeno.Core.Data;
using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;
using Xunit;
using Xunit.Abstractions;
using static Jaldeno.Tests.Core.PuzzleBoards;

namespace Jaldeno.Tests.Core;

public class ZzScratch
{
    private readonly ITestOutputHelper _o;
    public ZzScratch(ITestOutputHelper o) { _o = o; }

    [Theory]
    [InlineData(PuzzleWinConditionType.KillEnemyKing)]
    [InlineData(PuzzleWinConditionType.CollectNOrbs)]
    [InlineData(PuzzleWinConditionType.DontLoseAnyPawn)]
    [InlineData(PuzzleWinConditionType.KillAllEnemyChampions)]
    [InlineData(PuzzleWinConditionType.SurviveNTurns)]
    public void Goals(PuzzleWinConditionType goal)
    {
        var state = Game(("player1", "king", 6, 6), ("player1", "jeel", 0, 4), ("player1", "narkuss", 6, 2), ("player2", "king", 0, 0), ("player2", "sakor", 3, 1), ("player2", "jeel", 5, 0));
        state.Map.SetTile(3, 3, TileType.Energy); state.Map.EnergySpawnLocations.Add(new Position(3, 3));
        state.EnergyPickups.Add(new EnergyPickup { Position = new Position(3, 3), Amount = 4 });
        var ai = new PuzzleAI(new PuzzleAIConfig { actionsPerTurn = 1, aiMaxEvaluations = 20000, winConditions = new() { new PuzzleWinRuleData { Condition = goal } } });
        var player = Turn(TestGames.Move("player1_jeel", 1, 4), TestGames.Cast("player1_narkuss", "banana", 5, 0));
        foreach (var a in ai.GenerateTopCounterActions(state, "player2", player, 3))
            _o.WriteLine(goal + ": " + string.Join(", ", a.Actions.Select(x => $"{x.Type} {x.PawnId} {x.SpellId} {x.TargetPosition}")));
    }
}
