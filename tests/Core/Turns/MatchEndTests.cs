using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;
using Xunit;
using static Jaldeno.Tests.Core.TestGames;

namespace Jaldeno.Tests.Core;

public class MatchEndTests
{
    private static TurnResult ResolveVersus(GameState state) =>
        new TurnResolver().Resolve(state, Actions("p1"), Actions("p2"));

    private static GameState Versus(int turnNumber)
    {
        var state = Create(GameMode.Versus, "default", 10, ["wakz", "jeel"], ["wakz"]);
        state.TurnNumber = turnNumber;
        return state;
    }

    [Fact]
    public void Versus_turn_limit_ends_in_a_draw_that_the_tiebreak_then_settles()
    {
        var result = ResolveVersus(Versus(MatchLimits.DuelMaxTurns - 1));

        Assert.Equal(MatchLimits.TurnLimit, MatchLimits.Apply(result, 0));
        Assert.True(result.NewState.IsDraw);
        Assert.Equal(GamePhase.Finished, result.NewState.Phase);

        var tiebreak = DrawTiebreak.Apply(result, "p2");
        Assert.Equal((DrawTiebreak.PawnsAlive, "p1", 2, 1), (tiebreak!.Rule, tiebreak.WinnerId, tiebreak.WinnerValue, tiebreak.LoserValue));
        Assert.Equal(("p1", "p1", false), (result.WinnerId, result.NewState.WinnerId, result.NewState.IsDraw));
        Assert.Equal(20 + XpRewards.MatchWinBonus, XpRewards.ComputeMatchXp(result.NewState.TurnNumber, true));
    }

    [Theory]
    [InlineData(GameMode.Versus, 10, null, 0L, null)]
    [InlineData(GameMode.Duel, 45, null, 0L, null)]
    [InlineData(GameMode.Versus, 5, "cup", 600_000L, MatchLimits.TimeLimit)]
    [InlineData(GameMode.Versus, 45, "cup", 1_000L, null)]
    public void Limits_cut_only_versus_duels_at_their_turn_or_time(GameMode mode, int turn, string? tournament, long now, string? reason)
    {
        var state = Versus(turn);
        state.Mode = mode;
        state.TournamentId = tournament;
        state.MaxPlaySeconds = 300;
        state.PlayStartedUtc = 1;

        var result = ResolveVersus(state);

        Assert.Equal(reason, MatchLimits.Apply(result, now));
        Assert.Equal(reason != null, result.NewState.IsDraw);
    }

    [Theory]
    [InlineData("energy", DrawTiebreak.Energy, "p2")]
    [InlineData("levels", DrawTiebreak.PawnLevels, "p1")]
    [InlineData("distance", DrawTiebreak.ClosestToKing, "p2")]
    [InlineData("none", DrawTiebreak.Seed, "p2")]
    public void Tiebreak_takes_its_criteria_in_order(string setup, string rule, string winner)
    {
        var state = Duel(["wakz"], ["wakz"]);
        state.IsDraw = true;
        state.Pawn("p1_wakz").Position = new Position(7, 5);
        state.Pawn("p2_wakz").Position = new Position(7, 9);
        if (setup == "energy") { state.GetPlayer("p2")!.Energy = 11; state.Pawn("p1_wakz").SetStartingLevel(EvolutionLevel.Gold); }
        if (setup == "levels") state.Pawn("p1_wakz").SetStartingLevel(EvolutionLevel.Silver);
        if (setup == "distance") state.Pawn("p2_wakz").Position = new Position(7, 3);

        var tiebreak = DrawTiebreak.Apply(new TurnResult { NewState = state }, "p2");

        Assert.Equal((rule, winner), (tiebreak!.Rule, tiebreak.WinnerId));
    }

    [Theory]
    [InlineData(3, false, 6)]
    [InlineData(12, false, 17)]
    [InlineData(30, true, 25)]
    public void Match_xp_pays_early_turns_double_and_stops_after_fifteen(int turns, bool winner, int xp)
    {
        Assert.Equal(xp, XpRewards.ComputeMatchXp(turns, winner));
    }
}
