using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;
using Xunit;
using static Jaldeno.Tests.Core.TestGames;

namespace Jaldeno.Tests.Core;

public class TurnResolutionTests
{
    private static TurnResult Resolve(GameState state, params PlayerActions[] actions) =>
        new TurnResolver().Resolve(state, actions.ToList());

    private static GameState Place(GameState state, params (string Id, int X, int Y)[] places)
    {
        foreach (var (id, x, y) in places) state.Pawn(id).Position = new Position(x, y);
        return state;
    }

    /// <summary>Four players on default_4p, p1+p3 against p2+p4.</summary>
    private static GameState Teams(GameMode mode)
    {
        var state = Create(mode, "default_4p", 10, ["wakz"], ["wakz"], ["wakz"], ["wakz"]);
        if (mode == GameMode.Teams2v2)
            foreach (var player in state.Players) player.TeamId = player.SlotIndex % 2;
        return state;
    }

    private static GameAction KingAction(ActionType type, string kingId, string targetId, int x = -1, int y = -1) =>
        new() { Type = type, PawnId = kingId, TargetPawnId = targetId, TargetPosition = new Position(x, y) };

    [Fact]
    public void Duel_turn_moves_duels_harvests_and_pays_income()
    {
        var state = Place(Duel(["narkuss"], ["wakz"]), ("p1_narkuss", 6, 5), ("p2_wakz", 6, 7));

        var result = Resolve(state, Actions("p1", Move("p1_narkuss", 6, 6)), Actions("p2", Move("p2_wakz", 6, 6)));

        var duel = result.Events.OfType<DuelEvent>().Single();
        Assert.Equal("p1_narkuss", duel.WinnerId);
        Assert.False(result.NewState.Pawn("p2_wakz").IsAlive);
        Assert.Equal(10 + 3 + 2, result.NewState.GetPlayer("p1")!.Energy); // Bronze drop harvested + income
        Assert.Equal(12, result.NewState.GetPlayer("p2")!.Energy);
        Assert.Equal(GamePhase.Preparation, result.NewState.Phase);
        Assert.Equal(1, result.NewState.TurnNumber);
        Assert.Equal(new Position(6, 5), state.Pawn("p1_narkuss").Position); // input state untouched
    }

    [Fact]
    public void Duel_event_reports_each_pawns_own_score()
    {
        var state = Place(Duel(["wakz"], ["narkuss"]), ("p1_wakz", 6, 5), ("p2_narkuss", 6, 7));

        var duel = Resolve(state, Actions("p1", Move("p1_wakz", 6, 6)), Actions("p2", Move("p2_narkuss", 6, 6)))
            .Events.OfType<DuelEvent>().Single();

        Assert.Equal(("p1_wakz", 1, "p2_narkuss", 2), (duel.Pawn1Id, duel.Pawn1Score, duel.Pawn2Id, duel.Pawn2Score));
    }

    [Fact]
    public void Tied_duel_kills_both_and_leaves_their_drops_on_the_tile()
    {
        var state = Place(Duel(["wakz"], ["jeel"]), ("p1_wakz", 6, 5), ("p2_jeel", 6, 7));

        var result = Resolve(state, Actions("p1", Move("p1_wakz", 6, 6)), Actions("p2", Move("p2_jeel", 6, 6)));

        Assert.True(result.Events.OfType<DuelEvent>().Single().BothDied);
        Assert.Equal(6, result.NewState.EnergyPickups.Single(e => e.Position == new Position(6, 6)).Amount);
        Assert.Equal(12, result.NewState.GetPlayer("p1")!.Energy);
    }

    [Theory]
    [InlineData(EvolutionLevel.Bronze, 3)]
    [InlineData(EvolutionLevel.Silver, 5)]
    [InlineData(EvolutionLevel.Gold, 8)]
    public void Spell_kill_drops_energy_by_level(EvolutionLevel level, int drop)
    {
        var state = Place(Duel(["narkuss"], ["wakz"]), ("p1_narkuss", 7, 5), ("p2_wakz", 6, 9));
        state.Pawn("p2_wakz").SetStartingLevel(level);

        var result = Resolve(state, Actions("p1", Cast("p1_narkuss", "banana", 6, 9)), Actions("p2"));

        Assert.Equal(drop, result.Events.OfType<DeathEvent>().Single(d => d.PawnId == "p2_wakz").EnergyDropAmount);
        Assert.Equal(drop, result.NewState.EnergyPickups.Single(e => e.Position == new Position(6, 9)).Amount);
    }

    [Fact]
    public void Spell_cast_out_of_range_costs_no_energy()
    {
        var state = Place(Duel(["narkuss"], ["wakz"]), ("p1_narkuss", 7, 5), ("p2_wakz", 7, 11));
        state.DisablePassiveIncome = true;
        var narkuss = state.Pawn("p1_narkuss");
        narkuss.OwnSpellsBeforeMutation();
        narkuss.Spells.Single(s => s.Id == "banana").EnergyCost = 3;

        var result = Resolve(state, Actions("p1", Cast("p1_narkuss", "banana", 7, 11)), Actions("p2")); // 6 tiles, range 5

        Assert.Empty(result.Events.OfType<SpellCastEvent>());
        Assert.Equal(10, result.NewState.GetPlayer("p1")!.Energy);
    }

    [Fact]
    public void Income_adds_energy_tiles_and_picked_up_orbs()
    {
        var state = Place(Duel(["wakz"], ["wakz"]), ("p1_wakz", 7, 7), ("p2_wakz", 5, 10));
        state.EnergyPickups.Add(new EnergyPickup { Position = new Position(5, 11), Amount = 3 });

        var result = Resolve(state, Actions("p1"), Actions("p2", Move("p2_wakz", 5, 11)));

        Assert.Equal(10 + 2 + 4, result.NewState.GetPlayer("p1")!.Energy); // passive + energy tile
        Assert.Equal(10 + 2 + 3, result.NewState.GetPlayer("p2")!.Energy); // passive + orb
        Assert.Empty(result.NewState.EnergyPickups);

        state.DisablePassiveIncome = true;
        Assert.Equal(10, Resolve(state, Actions("p1"), Actions("p2")).NewState.GetPlayer("p1")!.Energy);
    }

    [Theory]
    [InlineData(EvolutionLevel.Bronze, 10, EvolutionLevel.Silver, 6)]
    [InlineData(EvolutionLevel.Silver, 10, EvolutionLevel.Gold, 2)]
    [InlineData(EvolutionLevel.Silver, 7, EvolutionLevel.Silver, 7)]
    public void Evolve_costs_the_pawns_next_level_price(EvolutionLevel from, int energy, EvolutionLevel to, int left)
    {
        var state = Duel(["narkuss"], []);
        state.DisablePassiveIncome = true;
        state.GetPlayer("p1")!.Energy = energy;
        state.Pawn("p1_narkuss").SetStartingLevel(from);
        int score = state.Pawn("p1_narkuss").DuelScore;

        var result = Resolve(state, Actions("p1", KingAction(ActionType.Evolve, "p1_king", "p1_narkuss")), Actions("p2"));

        var pawn = result.NewState.Pawn("p1_narkuss");
        Assert.Equal((to, left, score + (to - from)), (pawn.Level, result.NewState.GetPlayer("p1")!.Energy, pawn.DuelScore));
    }

    [Theory]
    [InlineData(10, true, 6)]
    [InlineData(3, false, 3)]
    public void King_resurrects_a_dead_pawn_at_bronze_for_its_respawn_cost(int energy, bool revived, int left)
    {
        var state = Duel(["narkuss"], []);
        state.DisablePassiveIncome = true;
        state.GetPlayer("p1")!.Energy = energy;
        var narkuss = state.Pawn("p1_narkuss");
        narkuss.SetStartingLevel(EvolutionLevel.Silver);
        narkuss.IsAlive = false;

        var result = Resolve(state, Actions("p1", KingAction(ActionType.Resurrect, "p1_king", "p1_narkuss", 7, 2)), Actions("p2"));

        var pawn = result.NewState.Pawn("p1_narkuss");
        Assert.Equal(revived, pawn.IsAlive);
        Assert.Equal(left, result.NewState.GetPlayer("p1")!.Energy);
        if (revived)
            Assert.Equal((new Position(7, 2), EvolutionLevel.Bronze, 2), (pawn.Position, pawn.Level, pawn.DuelScore));
    }

    [Fact]
    public void Gold_lyegaia_leaves_the_enemies_beside_her_free_of_zombification()
    {
        var state = Place(Duel(["lyegaia"], ["wakz", "joel"]),
            ("p1_king", 7, 1), ("p1_lyegaia", 7, 6), ("p2_king", 7, 13), ("p2_wakz", 8, 7), ("p2_joel", 6, 5));
        state.Pawn("p1_lyegaia").SetStartingLevel(EvolutionLevel.Gold);

        var result = Resolve(state, Actions("p1"), Actions("p2"));

        Assert.False(result.NewState.Pawn("p2_wakz").HasEffect(StatusEffectType.Zombified));
        Assert.False(result.NewState.Pawn("p2_joel").HasEffect(StatusEffectType.Zombified));
    }

    [Fact]
    public void Duel_winner_takes_the_match_when_a_king_falls_and_two_fallen_kings_draw()
    {
        var state = Place(Duel(["wakz"], []), ("p1_wakz", 7, 11));
        var won = Resolve(state, Actions("p1", Move("p1_wakz", 7, 13)), Actions("p2"));
        Assert.Equal(("p1", GamePhase.Finished), (won.WinnerId, won.NewState.Phase));

        state.Pawn("p1_king").IsAlive = false;
        var drawn = Resolve(state, Actions("p1", Move("p1_wakz", 7, 13)), Actions("p2"));
        Assert.Null(drawn.WinnerId);
        Assert.True(drawn.NewState.IsDraw);
    }

    [Fact]
    public void Teammates_sharing_a_tile_do_not_duel_and_a_team_wins_when_both_enemy_kings_fall()
    {
        var state = Place(Teams(GameMode.Teams2v2), ("p1_wakz", 5, 7), ("p3_wakz", 6, 6));

        var shared = Resolve(state, Actions("p1", Move("p1_wakz", 6, 7)), Actions("p3", Move("p3_wakz", 6, 7)));
        Assert.Empty(shared.Events.OfType<DuelEvent>());
        Assert.True(shared.NewState.Pawn("p1_wakz").IsAlive && shared.NewState.Pawn("p3_wakz").IsAlive);

        state.Pawn("p2_king").IsAlive = false;
        Assert.Null(Resolve(state, Actions("p1")).WinnerId);

        state.Pawn("p4_king").IsAlive = false;
        var won = Resolve(state, Actions("p1"));
        Assert.Equal((0, "p1", GamePhase.Finished), (won.NewState.WinnerTeamId, won.WinnerId, won.NewState.Phase));
    }

    [Fact]
    public void Ffa_eliminates_a_fallen_king_and_the_last_player_standing_wins()
    {
        var state = Teams(GameMode.FFA4);
        state.Pawn("p2_king").IsAlive = false;

        var first = Resolve(state, Actions("p1"));
        Assert.Equal(("p2", 4), first.Events.OfType<EliminationEvent>().Select(e => (e.PlayerId, e.Placement)).Single());
        Assert.False(first.NewState.Pawn("p2_wakz").IsAlive);
        Assert.Null(first.WinnerId);

        var next = first.NewState;
        next.Pawn("p3_king").IsAlive = false;
        next.Pawn("p4_king").IsAlive = false;
        Assert.Equal("p1", Resolve(next, Actions("p1")).WinnerId);
    }
}
