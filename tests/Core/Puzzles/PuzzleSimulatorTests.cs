using Jaldeno.Core.Data;
using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;
using Xunit;
using static Jaldeno.Tests.Core.PuzzleBoards;

namespace Jaldeno.Tests.Core;

public class PuzzleSimulatorTests
{
    [Fact]
    public void Verify_replays_the_recorded_solution_to_a_win()
    {
        var p = TrappedKing("narkuss", 2, 3);
        p.BestSolution.Add(Turn(TestGames.Cast("player1_narkuss_1", "banana", 0, 0)));

        var result = PuzzleSimulator.Verify(p);

        Assert.True(result.IsSolved, result.FailureCode + " " + result.FailureMessage);
        Assert.Equal(1, result.TurnsPlayed);
    }

    [Fact]
    public void Solution_over_several_turns_wins_on_the_turn_the_king_falls()
    {
        var p = TrappedKing("narkuss", 5, 3);
        p.BestSolution.Add(Turn(TestGames.Move("player1_narkuss_1", 2, 3)));
        p.BestSolution.Add(Turn(TestGames.Cast("player1_narkuss_1", "banana", 0, 0)));
        p.BestSolution.Add(Turn(TestGames.Move("player1_narkuss_1", 3, 4)));

        var result = PuzzleSimulator.VerifyWithPawnData(p, PawnDataLoader.Load());

        Assert.True(result.IsSolved, result.FailureCode + " " + result.FailureMessage);
        Assert.Equal(2, result.TurnsPlayed);
    }

    [Fact]
    public void Bomb_marks_of_the_puzzle_belong_to_the_placed_pawn()
    {
        var p = TrappedKing("huz", 5, 5, EvolutionLevel.Gold);
        p.BombMarks.Add(new PuzzleBombMarkData { OwnerPawnId = "huz", Position = new Position(0, 0) });
        p.BestSolution.Add(Turn(TestGames.Cast("player1_huz_1", "huz_detonate", 5, 5)));

        Assert.True(PuzzleSimulator.Verify(p).IsSolved);
    }

    public static TheoryData<string, Action<PuzzleData>> Failures => new()
    {
        { "no_solution", p => p.BestSolution.Clear() },
        { "invalid_state", p => p.Tiles.RemoveAt(0) },
        { "invalid_state", p => p.PlayerPawns[1].PawnId = "nobody" },
        // Out of range.
        { "invalid_action", p => p.PlayerPawns[1].Position = new Position(6, 3) },
        // Jetpack opens at Silver only.
        { "invalid_action", p => p.BestSolution[0] = Turn(TestGames.Cast("player1_narkuss_1", "jetpack", 0, 2)) },
        // A pawn placed silenced by the editor cannot cast.
        { "invalid_action", p => p.PlayerPawns[1].StatusEffects.Add(new PuzzleStatusEffectData { Type = StatusEffectType.Silence, Value = 1, RemainingTurns = 2 }) },
        { "too_many_actions", p => { p.ActionsPerTurn = 1; p.BestSolution[0].Actions.Add(TestGames.Move("player1_king_0", 6, 5)); } },
        { "did_not_win", p => p.BestSolution[0] = Turn(TestGames.Move("player1_narkuss_1", 2, 4)) },
        // An invulnerable king outlives the hit.
        { "did_not_win", p => p.EnemyPawns[0].StatusEffects.Add(new PuzzleStatusEffectData { Type = StatusEffectType.Invulnerability, Value = 1, RemainingTurns = 3 }) },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void A_broken_solution_fails_with_its_code(string code, Action<PuzzleData> breakIt)
    {
        var p = TrappedKing("narkuss", 2, 3);
        p.BestSolution.Add(Turn(TestGames.Cast("player1_narkuss_1", "banana", 0, 0)));
        breakIt(p);

        var result = PuzzleSimulator.Verify(p);

        Assert.False(result.IsSolved);
        Assert.Equal(code, result.FailureCode);
    }

    [Theory]
    [InlineData(true, "player_king_died")]
    [InlineData(false, "all_pawns_dead")]
    public void The_player_loses_when_the_opponent_kills_what_it_must_keep(bool withKing, string code)
    {
        // The enemy's sakor walks onto the player's last pawn (or king), which stays put.
        var p = Board(7, 7);
        p.PlayerPawns.Add(At(withKing ? "king" : "jeel", 6, 6));
        if (withKing) p.PlayerPawns.Add(At("narkuss", 0, 6));
        p.EnemyPawns.Add(At("king", 0, 0));
        p.EnemyPawns.Add(At("sakor", 3, 6));
        p.BestSolution.Add(withKing ? Turn(TestGames.Move("player1_narkuss_1", 1, 6)) : Turn());

        var result = PuzzleSimulator.Verify(p);

        Assert.Equal(code, result.FailureCode);
    }
}
