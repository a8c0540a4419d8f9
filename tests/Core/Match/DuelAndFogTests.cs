using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;
using Xunit;

namespace Jaldeno.Tests.Core;

public class DuelAndFogTests
{
    private static Position P(int x, int y) => new(x, y);
    private static void Add(Pawn p, StatusEffectType type, int value = 1) =>
        p.StatusEffects.Add(new StatusEffect { Type = type, Value = value, RemainingTurns = 1 });

    // narkuss 2 against jeel 1
    [Theory]
    [InlineData(StatusEffectType.DuelBonus, 1, "p1_narkuss", 3, 1)]
    [InlineData(StatusEffectType.DuelMalus, 1, null, 1, 1)]        // tie: both die
    [InlineData(StatusEffectType.DuelMalus, 2, "p2_jeel", 0, 1)]
    [InlineData(StatusEffectType.WinAllDuels, 1, "p1_narkuss", 99, 1)]
    public void Effects_on_the_first_duellist_change_the_score(StatusEffectType type, int value, string? winner, int s1, int s2)
    {
        var state = TestGames.Duel(new[] { "narkuss" }, new[] { "jeel" });
        Add(state.Pawn("p1_narkuss"), type, value);
        var duel = new DuelCalculator().ResolveDuel(state.Pawn("p1_narkuss"), state.Pawn("p2_jeel"));
        Assert.Equal((winner, winner == null, s1, s2), (duel.WinnerId, duel.BothDied, duel.Pawn1Score, duel.Pawn2Score));
    }

    [Fact]
    public void Bonuses_stack_and_gold_sakor_doubles_his_whole_score()
    {
        var state = TestGames.Duel(new[] { "sakor" }, new[] { "shark" });
        var sakor = state.Pawn("p1_sakor");
        var calc = new DuelCalculator();
        Add(sakor, StatusEffectType.DuelBonus);
        Add(sakor, StatusEffectType.DuelBonus);
        Assert.Equal(4, calc.GetEffectiveDuelScore(sakor));
        sakor.SetStartingLevel(EvolutionLevel.Gold);      // duel 2 -> 4, Mode Swag
        Assert.Equal(12, calc.GetEffectiveDuelScore(sakor));
    }

    [Fact]
    public void Kings_duel_on_score_and_two_invincibles_both_die()
    {
        var state = TestGames.Duel(new[] { "tioo", "narkuss" }, new[] { "jeel" });
        var calc = new DuelCalculator();
        Assert.Equal("p2_king", calc.ResolveDuel(state.Pawn("p1_tioo"), state.Pawn("p2_king")).WinnerId); // a king (0) beats tioo (-3)
        Add(state.Pawn("p1_narkuss"), StatusEffectType.WinAllDuels);
        Add(state.Pawn("p2_jeel"), StatusEffectType.WinAllDuels);
        Assert.True(calc.ResolveDuel(state.Pawn("p1_narkuss"), state.Pawn("p2_jeel")).BothDied);
    }

    private static GameState FogGame()
    {
        var state = TestGames.Duel(new[] { "wakz" }, new[] { "wakz" });
        state.PendingDelayedSpells.Add(new PendingDelayedSpell { CasterId = "p2_wakz", SpellId = "arrow", TargetPosition = P(6, 2), CasterPosition = P(6, 13), IsTargetHidden = true, TurnsRemaining = 1 });
        state.PendingDelayedSpells.Add(new PendingDelayedSpell { CasterId = "p1_wakz", SpellId = "arrow", TargetPosition = P(6, 12), CasterPosition = P(6, 1), IsTargetHidden = true, TurnsRemaining = 1 });
        state.TileEffects.Add(new TileEffect { Position = P(3, 3), SourcePawnId = "p2_wakz", IsHidden = true, RemainingTurns = 1 });
        state.TileEffects.Add(new TileEffect { Position = P(4, 4), SourcePawnId = "p2_wakz", IsHidden = false, RemainingTurns = 1 });
        Add(state.Pawn("p2_wakz"), StatusEffectType.Invisibility);
        return state;
    }

    [Fact]
    public void Observer_view_hides_enemy_secrets_and_keeps_the_rest()
    {
        var state = FogGame();
        var view = GameStateFilter.FilterForObserver(state, "p1");
        Assert.Equal(P(-1, -1), view.PendingDelayedSpells.Single(d => d.CasterId == "p2_wakz").TargetPosition);
        Assert.Equal(P(-1, -1), view.PendingDelayedSpells.Single(d => d.CasterId == "p2_wakz").CasterPosition);
        Assert.Equal(P(6, 12), view.PendingDelayedSpells.Single(d => d.CasterId == "p1_wakz").TargetPosition);
        Assert.Equal(P(4, 4), Assert.Single(view.TileEffects).Position);
        Assert.Equal(P(6, 2), state.PendingDelayedSpells[0].TargetPosition); // the real state is untouched
        Assert.Equal(2, state.TileEffects.Count);

        var own = GameStateFilter.FilterForObserver(state, "p2");
        Assert.Equal(2, own.TileEffects.Count);
        Assert.Equal(P(6, 2), own.PendingDelayedSpells.Single(d => d.CasterId == "p2_wakz").TargetPosition);
    }

    [Fact]
    public void Allies_in_2v2_see_each_others_secrets()
    {
        var state = TestGames.Create(GameMode.Teams2v2, "default_4p", 10, new[] { "wakz" }, new[] { "jeel" }, new[] { "narkuss" }, new[] { "huz" });
        state.Players.Single(p => p.Id == "p3").TeamId = 0;
        state.Players.Single(p => p.Id == "p4").TeamId = 1;
        Add(state.Pawn("p3_narkuss"), StatusEffectType.Invisibility);
        state.TileEffects.Add(new TileEffect { Position = P(3, 3), SourcePawnId = "p3_narkuss", IsHidden = true });
        var ally = GameStateFilter.FilterForObserver(state, "p1");
        var enemy = GameStateFilter.FilterForObserver(state, "p2");
        Assert.Equal(P(1, 6), ally.Pawn("p3_narkuss").Position);
        Assert.Single(ally.TileEffects);
        Assert.Equal(P(-1, -1), enemy.Pawn("p3_narkuss").Position);
        Assert.Empty(enemy.TileEffects);
    }

    [Fact]
    public void Turn_result_for_a_player_hides_what_invisible_enemies_did()
    {
        var state = FogGame();
        var result = new TurnResult
        {
            NewState = state,
            Events = new List<TurnEvent>
            {
                new StatusEffectAppliedEvent { Order = 0, TargetPawnId = "p2_wakz", EffectType = StatusEffectType.Invisibility },
                new MoveEvent { Order = 1, PawnId = "p2_wakz", From = P(6, 13), To = P(6, 12) },
                new MoveEvent { Order = 2, PawnId = "p1_wakz", From = P(6, 1), To = P(6, 2) },
                new SpellCastEvent { Order = 3, CasterId = "p2_wakz", SpellId = "arrow", TargetPosition = P(6, 2), CasterPosition = P(6, 12), IsDelayed = true, IsTargetHidden = true, AffectedTiles = new() { P(6, 2) } },
                new RevealEvent { Order = 4, PawnId = "p2_wakz" },
                new MoveEvent { Order = 5, PawnId = "p2_wakz", From = P(6, 12), To = P(6, 11) },
            },
        };
        var forP1 = result.FilterForPlayer("p1", state);
        Assert.DoesNotContain(forP1.Events, e => e is MoveEvent m && m.Order == 1);
        Assert.Contains(forP1.Events, e => e is MoveEvent m && m.Order == 5);
        var cast = Assert.Single(forP1.Events.OfType<SpellCastEvent>());
        Assert.Equal((P(-1, -1), P(6, 12)), (cast.TargetPosition, cast.CasterPosition));
        Assert.Empty(cast.AffectedTiles);
        Assert.Equal(P(-1, -1), forP1.NewState.Pawn("p2_wakz").Position);
        Assert.Single(forP1.NewState.TileEffects);

        var forP2 = result.FilterForPlayer("p2", state);
        Assert.Equal(6, forP2.Events.Count);
        Assert.Equal(P(6, 2), forP2.Events.OfType<SpellCastEvent>().Single().TargetPosition);
    }

    [Fact]
    public void Turn_result_for_a_player_hides_the_path_of_an_enemy_invisible_since_an_earlier_turn()
    {
        var state = TestGames.Duel(new[] { "wakz" }, new[] { "wakz" });
        state.Pawn("p2_wakz").StatusEffects.Add(new StatusEffect { Type = StatusEffectType.Invisibility, RemainingTurns = 2 });
        state.EnergyPickups.Add(new EnergyPickup { Position = P(6, 12), Amount = 3 });

        var result = new TurnResolver().Resolve(state, new List<PlayerActions> { TestGames.Actions("p1"), TestGames.Actions("p2", TestGames.Move("p2_wakz", 6, 12)) });

        var forP1 = result.FilterForPlayer("p1", state);
        Assert.DoesNotContain(forP1.Events, e => e is MoveEvent m && m.PawnId == "p2_wakz");
        Assert.DoesNotContain(forP1.Events, e => e is EnergyCollectedEvent c && c.PawnId == "p2_wakz");
        Assert.Contains(result.FilterForPlayer("p2", state).Events, e => e is MoveEvent m && m.PawnId == "p2_wakz");
    }
}
