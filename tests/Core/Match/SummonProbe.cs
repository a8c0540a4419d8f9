using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;
using Xunit;

namespace Jaldeno.Tests.Core;

public class SummonTests
{
    private static Position P(int x, int y) => new(x, y);

    [Fact]
    public void Summons_get_numbered_ids_up_to_their_limit_then_the_farthest_moves()
    {
        var state = TestGames.Duel(new[] { "kyria" }, new[] { "jeel" });
        var kyria = state.Pawn("p1_kyria");
        var cat = kyria.FindAvailableSpellById("kyria_minou");
        var ex = new SpellExecutor();
        ex.Execute(state, kyria, cat, P(6, 3));
        Assert.Equal(P(6, 3), state.Pawn("p1_kyria_cat").Position);
        Assert.True(state.Pawn("p1_kyria_cat").IsSummon);
        ex.Execute(state, kyria, cat, P(6, 4));  // limit 1: the cat moves
        Assert.Equal(P(6, 4), state.Pawn("p1_kyria_cat").Position);
        Assert.Single(state.Pawns, p => p.IsSummon);

        kyria.SetStartingLevel(EvolutionLevel.Gold);
        Assert.Equal("p1_kyria_cat_2", SpellExecutor.NextSummonId(state, kyria, cat));
        ex.Execute(state, kyria, cat, P(2, 2));
        Assert.Equal(P(2, 2), state.Pawn("p1_kyria_cat_2").Position);
        ex.Execute(state, kyria, cat, P(3, 2)); // limit 2: the farthest cat from (3,2) moves
        Assert.Equal(P(3, 2), state.Pawn("p1_kyria_cat").Position);
        Assert.Equal(P(2, 2), state.Pawn("p1_kyria_cat_2").Position);
        state.Pawn("p1_kyria_cat").IsAlive = false;
        ex.Execute(state, kyria, cat, P(9, 9));  // the dead cat's record is reused
        Assert.Equal(P(9, 9), state.Pawn("p1_kyria_cat").Position);
        Assert.Equal(2, state.Pawns.Count(p => p.IsSummon));
    }

    [Fact]
    public void Summon_turns_validate()
    {
        var state = TestGames.Duel(new[] { "kyria", "narkuss" }, new[] { "jeel" });
        var v = new ActionValidator();
        Assert.True(v.ValidateActions(state, TestGames.Actions("p1", TestGames.Cast("p1_kyria", "kyria_minou", 6, 3))).IsValid);
        var r = v.ValidateActions(state, TestGames.Actions("p1", TestGames.Cast("p1_kyria", "kyria_minou", 6, 3), TestGames.Move("p1_narkuss", 6, 3)));
        Assert.False(r.IsValid);
        state.Pawn("p1_kyria").SetStartingLevel(EvolutionLevel.Gold);
        var r2 = v.ValidateActions(state, TestGames.Actions("p1", TestGames.Cast("p1_kyria", "kyria_minou", 6, 3), TestGames.Move("p1_narkuss", 8, 3)));
        Assert.True(r2.IsValid, r2.ErrorMessage);
        new SpellExecutor().Execute(state, state.Pawn("p1_kyria"), state.Pawn("p1_kyria").FindAvailableSpellById("kyria_minou"), P(6, 3));
        var r3 = v.ValidateActions(state, TestGames.Actions("p1", TestGames.Move("p1_narkuss", 8, 3)));
        Assert.True(r3.IsValid, r3.ErrorMessage);
    }
}
