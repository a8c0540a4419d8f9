using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;
using Xunit;
using static Jaldeno.Tests.Core.PuzzleBoards;

namespace Jaldeno.Tests.Core;

public class PuzzleAITests
{
    private static PuzzleAI Ai(int actions, params PuzzleWinConditionType[] goals) => new(new PuzzleAIConfig
    {
        actionsPerTurn = actions,
        aiMaxEvaluations = 20000,
        winConditions = goals.Select(g => new PuzzleWinRuleData { Condition = g }).ToList(),
    });

    private static GameState Resolve(GameState state, PlayerActions player, PlayerActions ai) =>
        new TurnResolver().Resolve(state, player, ai).NewState;

    [Fact]
    public void The_opponent_answers_with_valid_actions_that_save_its_king()
    {
        var state = Game(("player1", "king", 6, 6), ("player1", "sakor", 3, 4), ("player2", "king", 3, 0));
        var player = Turn(TestGames.Move("player1_sakor", 3, 0));

        var answer = Ai(1, PuzzleWinConditionType.KillEnemyKing).GenerateCounterActions(state, "player2", player);

        Assert.True(new ActionValidator().ValidateActions(state, answer).IsValid);
        Assert.True(Resolve(state, player, answer).Pawn("player2_king").IsAlive);
    }

    [Theory]
    [InlineData(PuzzleWinConditionType.KillEnemyKing)]
    [InlineData(PuzzleWinConditionType.SurviveNTurns)]
    public void The_opponent_kills_the_player_king_in_reach(PuzzleWinConditionType goal)
    {
        var state = Game(("player1", "king", 3, 6), ("player1", "jeel", 0, 6), ("player2", "king", 6, 0), ("player2", "sakor", 3, 3));

        var answer = Ai(1, goal).GenerateCounterActions(state, "player2", Turn());

        Assert.False(Resolve(state, Turn(), answer).Pawn("player1_king").IsAlive);
    }

    [Fact]
    public void Top_answers_are_distinct_valid_and_keep_to_the_budget()
    {
        var state = Game(("player1", "king", 6, 6), ("player1", "sakor", 0, 6), ("player2", "king", 3, 0), ("player2", "jeel", 2, 1), ("player2", "narkuss", 4, 1));
        var ai = Ai(1, PuzzleWinConditionType.KillEnemyKing);

        var top = ai.GenerateTopCounterActions(state, "player2", Turn(), 3);

        Assert.Equal(3, top.Count);
        Assert.All(top, a => Assert.True(new ActionValidator().ValidateActions(state, a).IsValid));
        Assert.All(top, a => Assert.True(a.Actions.Select(x => x.PawnId).Distinct().Count() <= 1));
        Assert.Equal(3, top.Select(a => string.Join(";", a.Actions.Select(x => $"{x.Type}{x.PawnId}{x.SpellId}{x.TargetPosition}"))).Distinct().Count());
        Assert.True(ai.LastEvaluationCount > 0);
    }

    [Fact]
    public void Scripted_casts_follow_their_target_to_its_planned_tile()
    {
        var state = Game(("player1", "king", 6, 6), ("player1", "sakor", 4, 4), ("player2", "king", 0, 0), ("player2", "narkuss", 1, 2));
        var scripted = new List<GameAction> { new() { Type = ActionType.CastSpell, PawnId = "player2_narkuss", SpellId = "banana", TargetPawnId = "player1_sakor" } };

        var aimed = PuzzleAI.AimScriptedActions(state, scripted, new List<GameAction> { TestGames.Move("player1_sakor", 2, 4) });

        var cast = Assert.Single(aimed);
        Assert.Equal(new Position(2, 4), cast.TargetPosition);
        Assert.Null(cast.TargetPawnId);
    }

    [Fact]
    public void Scripted_casts_at_a_dead_target_go_to_its_resurrect_tile_or_are_dropped()
    {
        var state = Game(("player1", "king", 6, 6), ("player1", "sakor", 4, 4), ("player2", "king", 0, 0), ("player2", "narkuss", 3, 3));
        state.Pawn("player1_sakor").IsAlive = false;
        var scripted = new List<GameAction> { new() { Type = ActionType.CastSpell, PawnId = "player2_narkuss", SpellId = "banana", TargetPawnId = "player1_sakor" } };
        var revive = new GameAction { Type = ActionType.Resurrect, PawnId = "player1_king", TargetPawnId = "player1_sakor", TargetPosition = new Position(5, 6) };

        Assert.Equal(new Position(5, 6), Assert.Single(PuzzleAI.AimScriptedActions(state, scripted, new List<GameAction> { revive })).TargetPosition);
        Assert.Empty(PuzzleAI.AimScriptedActions(state, scripted, new List<GameAction>()));
    }

    [Theory]
    // Out of banana's range (5): the move stops at the first tile in range.
    [InlineData(1, 1, 1, true)]
    // Already in range: no move.
    [InlineData(3, 3, 0, false)]
    public void A_scripted_move_brings_the_caster_just_into_range(int x, int y, int expectedMoves, bool inRangeAfter)
    {
        var state = Game(("player1", "king", 6, 6), ("player1", "sakor", 6, 4), ("player2", "king", 0, 6), ("player2", "narkuss", x, y));
        var scripted = new List<GameAction>
        {
            new() { Type = ActionType.Move, PawnId = "player2_narkuss", TargetPawnId = "player1_sakor" },
            new() { Type = ActionType.CastSpell, PawnId = "player2_narkuss", SpellId = "banana", TargetPawnId = "player1_sakor" },
        };

        var aimed = PuzzleAI.AimScriptedActions(state, scripted);

        var moves = aimed.Where(a => a.Type == ActionType.Move).ToList();
        Assert.Equal(expectedMoves, moves.Count);
        if (inRangeAfter) Assert.Equal(5, moves[0].TargetPosition.DistanceTo(new Position(6, 4)));
        Assert.Equal(new Position(6, 4), aimed.Single(a => a.Type == ActionType.CastSpell).TargetPosition);
    }

    [Fact]
    public void Of_several_scripted_casts_only_the_first_in_range_is_kept()
    {
        var state = Game(("player1", "king", 6, 6), ("player1", "sakor", 4, 4), ("player2", "king", 0, 0), ("player2", "wakz", 4, 0));
        state.Pawn("player2_wakz").SetStartingLevel(EvolutionLevel.Gold);
        var scripted = new List<GameAction>
        {
            new() { Type = ActionType.CastSpell, PawnId = "player2_wakz", SpellId = "laser", TargetPawnId = "player1_sakor" },
            new() { Type = ActionType.CastSpell, PawnId = "player2_wakz", SpellId = "arrow", TargetPawnId = "player1_sakor" },
            new() { Type = ActionType.CastSpell, PawnId = "player2_wakz", SpellId = "laser", TargetPawnId = "player1_sakor" },
        };

        var cast = Assert.Single(PuzzleAI.AimScriptedActions(state, scripted));

        Assert.Equal("arrow", cast.SpellId);
    }
}
