using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;
using Xunit;

namespace Jaldeno.Tests.Core;

public class MatchJobTests
{
    [Fact]
    public void Validator_accepts_legal_turn_and_refuses_illegal_ones()
    {
        var state = TestGames.Duel(new[] { "narkuss", "huz" }, new[] { "jeel" });
        var v = new ActionValidator();
        Assert.True(v.ValidateActions(state, TestGames.Actions("p1",
            TestGames.Move("p1_narkuss", 6, 4), TestGames.Cast("p1_huz", "huz_bomb", 8, 3))).IsValid);

        var far = v.ValidateActions(state, TestGames.Actions("p1", TestGames.Move("p1_narkuss", 6, 5)));
        Assert.Contains("ne peut pas atteindre", far.ErrorMessage);
        var range = v.ValidateActions(state, TestGames.Actions("p1", TestGames.Cast("p1_narkuss", "banana", 6, 7)));
        Assert.Contains("portée de 5", range.ErrorMessage);
    }

    [Fact]
    public void PathFinder_reaches_tiles_within_mobility_around_holes()
    {
        var state = TestGames.Duel(new[] { "narkuss" }, new[] { "jeel" });
        var narkuss = state.Pawn("p1_narkuss");
        Assert.Contains(new Position(6, 4), PathFinder.GetMoveTiles(state, narkuss));
        state.Map.SetTile(6, 2, TileType.Hole);
        var tiles = PathFinder.GetMoveTiles(state, narkuss);
        Assert.DoesNotContain(new Position(6, 2), tiles);
        Assert.DoesNotContain(new Position(6, 3), tiles);
        Assert.Contains(new Position(5, 3), tiles);
    }

    [Fact]
    public void SpellExecutor_banana_kills_the_centre_and_immobilises_around()
    {
        var state = TestGames.Duel(new[] { "narkuss" }, new[] { "jeel", "wakz" });
        state.Pawn("p2_jeel").Position = new Position(6, 5);
        state.Pawn("p2_wakz").Position = new Position(7, 6);
        var narkuss = state.Pawn("p1_narkuss");
        var result = new SpellExecutor().Execute(state, narkuss, narkuss.FindAvailableSpellById("banana"), new Position(6, 5));
        Assert.Equal(9, result.AffectedTiles.Count);
        Assert.False(state.Pawn("p2_jeel").IsAlive);
        Assert.True(state.Pawn("p2_wakz").IsAlive);
        Assert.True(state.Pawn("p2_wakz").HasEffect(StatusEffectType.Immobile));
    }

    [Fact]
    public void DuelCalculator_higher_score_wins()
    {
        var state = TestGames.Duel(new[] { "narkuss" }, new[] { "jeel" });
        var duel = new DuelCalculator().ResolveDuel(state.Pawn("p1_narkuss"), state.Pawn("p2_jeel"));
        Assert.Equal("p1_narkuss", duel.WinnerId);
        Assert.Equal((2, 1), (duel.Pawn1Score, duel.Pawn2Score));
    }

    [Fact]
    public void FilterForObserver_hides_invisible_enemies_only()
    {
        var state = TestGames.Duel(new[] { "narkuss" }, new[] { "jeel" });
        state.Pawn("p1_narkuss").StatusEffects.Add(new StatusEffect { Type = StatusEffectType.Invisibility, RemainingTurns = 1 });
        var forP2 = GameStateFilter.FilterForObserver(state, "p2");
        var forP1 = GameStateFilter.FilterForObserver(state, "p1");
        Assert.Equal(new Position(-1, -1), forP2.Pawn("p1_narkuss").Position);
        Assert.Equal(new Position(6, 1), forP1.Pawn("p1_narkuss").Position);
        Assert.Equal(new Position(6, 1), state.Pawn("p1_narkuss").Position);
    }
}
