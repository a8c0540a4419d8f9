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
        Assert.True(state.Pawn("p1_kyria_cat").IsSummon);
        ex.Execute(state, kyria, cat, P(6, 4));  // one cat at Bronze: it moves
        Assert.Equal(P(6, 4), state.Pawn("p1_kyria_cat").Position);
        Assert.Single(state.Pawns, p => p.IsSummon);

        kyria.SetStartingLevel(EvolutionLevel.Gold); // A l'attaque: two of each
        Assert.Equal("p1_kyria_cat_2", SpellExecutor.NextSummonId(state, kyria, cat));
        ex.Execute(state, kyria, cat, P(2, 2));
        Assert.Equal(P(2, 2), state.Pawn("p1_kyria_cat_2").Position);
        ex.Execute(state, kyria, cat, P(3, 2));  // the cat farthest from (3,2) moves
        Assert.Equal(P(3, 2), state.Pawn("p1_kyria_cat").Position);
        Assert.Equal(P(2, 2), state.Pawn("p1_kyria_cat_2").Position);
        state.Pawn("p1_kyria_cat").IsAlive = false;
        ex.Execute(state, kyria, cat, P(9, 9));  // a dead cat's record comes back
        Assert.Equal((P(9, 9), true), (state.Pawn("p1_kyria_cat").Position, state.Pawn("p1_kyria_cat").IsAlive));
        Assert.Equal(2, state.Pawns.Count(p => p.IsSummon));
    }

    [Fact]
    public void A_summon_tile_is_claimed_against_ally_moves()
    {
        var state = TestGames.Duel(new[] { "kyria", "narkuss" }, new[] { "jeel" });
        var v = new ActionValidator();
        var summon = TestGames.Cast("p1_kyria", "kyria_minou", 6, 3);
        Assert.True(v.ValidateActions(state, TestGames.Actions("p1", summon)).IsValid);
        var clash = v.ValidateActions(state, TestGames.Actions("p1", summon, TestGames.Move("p1_narkuss", 6, 3)));
        Assert.False(clash.IsValid);
        Assert.Equal("Un allié se déplace sur cette case", clash.ErrorMessage);
    }
}
