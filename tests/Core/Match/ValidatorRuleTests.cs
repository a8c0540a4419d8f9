using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;
using Xunit;

namespace Jaldeno.Tests.Core;

public class ValidatorRuleTests
{
    // p1: king (7,1), narkuss (6,1), huz (8,1), shark (5,1); p2: king (7,13), jeel (6,13)
    private static GameState Game() => TestGames.Duel(new[] { "narkuss", "huz", "shark" }, new[] { "jeel" });

    private static GameAction Evolve(string target) => new() { Type = ActionType.Evolve, PawnId = target, TargetPawnId = target };

    private static void SetCost(Pawn pawn, string spellId, int cost)
    {
        pawn.OwnSpellsBeforeMutation();
        pawn.Spells.Single(s => s.Id == spellId).EnergyCost = cost;
    }

    public static TheoryData<string, GameAction[]> Refused => new()
    {
        { "n'a pas accès au sort jetpack", new[] { TestGames.Cast("p1_narkuss", "jetpack", 6, 4) } },
        { "a 2 déplacements", new[] { TestGames.Move("p1_narkuss", 6, 2), TestGames.Move("p1_narkuss", 6, 3) } },
        { "a 2 sorts", new[] { TestGames.Cast("p1_huz", "huz_bomb", 8, 3), TestGames.Cast("p1_huz", "huz_bomb", 8, 2) } },
        { "Des alliés se retrouveraient", new[] { TestGames.Move("p1_narkuss", 7, 3), TestGames.Move("p1_king", 7, 3) } },
        { "Des alliés se retrouveraient", new[] { TestGames.Move("p1_narkuss", 7, 1) } },
        { "doit viser un allié", new[] { TestGames.Cast("p1_shark", "swap", 5, 4) } },
        { "appartient à un autre joueur", new[] { TestGames.Move("p2_jeel", 6, 12) } },
        { "que 3 champions", new[] { TestGames.Move("p1_narkuss", 6, 2), TestGames.Move("p1_king", 7, 2),
            TestGames.Move("p1_huz", 8, 2), TestGames.Move("p1_shark", 5, 2) } },
    };

    [Theory, MemberData(nameof(Refused))]
    public void Illegal_turns_are_refused_with_their_reason(string reason, GameAction[] actions)
    {
        var result = new ActionValidator().ValidateActions(Game(), TestGames.Actions("p1", actions));
        Assert.False(result.IsValid);
        Assert.Contains(reason, result.ErrorMessage);
    }

    [Fact]
    public void Walls_and_holes_block_moves_and_targets()
    {
        var state = Game();
        state.Map.SetTile(6, 3, TileType.Hole);
        var v = new ActionValidator();
        Assert.Contains("hors du plateau", v.ValidateActions(state, TestGames.Actions("p1", TestGames.Move("p1_narkuss", 6, 3))).ErrorMessage);
        Assert.Contains("non praticable", v.ValidateActions(state, TestGames.Actions("p1", TestGames.Cast("p1_narkuss", "banana", 6, 3))).ErrorMessage);
    }

    [Fact]
    public void Spell_range_is_measured_from_the_planned_tile_and_unlocks_with_level()
    {
        var state = Game();
        var v = new ActionValidator();
        var cast = TestGames.Cast("p1_narkuss", "banana", 6, 7); // 6 tiles from (6,1), range 5
        Assert.True(v.ValidateActions(state, TestGames.Actions("p1", TestGames.Move("p1_narkuss", 6, 2), cast)).IsValid);
        state.Pawn("p1_narkuss").SetStartingLevel(EvolutionLevel.Silver);
        Assert.True(v.ValidateActions(state, TestGames.Actions("p1", TestGames.Cast("p1_narkuss", "jetpack", 6, 4))).IsValid);
        state.Pawn("p1_narkuss").StatusEffects.Add(new StatusEffect { Type = StatusEffectType.Silence, RemainingTurns = 1 });
        Assert.Contains("silence", v.ValidateActions(state, TestGames.Actions("p1", TestGames.Cast("p1_narkuss", "jetpack", 6, 4))).ErrorMessage);
    }

    [Fact]
    public void Spell_energy_counts_what_the_other_actions_reserve()
    {
        var state = Game();
        SetCost(state.Pawn("p1_huz"), "huz_bomb", 3);
        var v = new ActionValidator();
        var bomb = TestGames.Cast("p1_huz", "huz_bomb", 8, 3);
        Assert.True(v.ValidateActions(state, TestGames.Actions("p1", Evolve("p1_narkuss"), bomb)).IsValid);
        var tooMuch = v.ValidateActions(state, TestGames.Actions("p1", Evolve("p1_narkuss"), Evolve("p1_shark"), bomb));
        Assert.Contains("Pas assez d'énergie pour Bombe (besoin de 3, disponible : 2)", tooMuch.ErrorMessage);
    }

    [Theory]
    [InlineData("king", 0, 4)]        // a king pays the respawn cost
    [InlineData("lyegaia", 3, 0)]     // a Gold champion that can resurrect revives for free
    [InlineData("lyegaia", 2, 4)]     // below Gold it pays
    public void Reserved_energy_sums_evolutions_resurrections_and_spells(string reviver, int level, int resurrectCost)
    {
        var state = TestGames.Duel(new[] { "narkuss", "huz", "lyegaia" }, new[] { "jeel" });
        if (level > 0) state.Pawn("p1_lyegaia").SetStartingLevel((EvolutionLevel)level);
        state.Pawn("p1_narkuss").IsAlive = false;
        SetCost(state.Pawn("p1_huz"), "huz_bomb", 3);
        var actions = new List<GameAction>
        {
            new() { Type = ActionType.Resurrect, PawnId = "p1_" + reviver, TargetPawnId = "p1_narkuss" },
            Evolve("p1_huz"), TestGames.Cast("p1_huz", "huz_bomb", 8, 3),
        };
        var bd = ActionValidator.ComputeReservedEnergyBreakdown(state, actions);
        Assert.Equal((resurrectCost, 4, 3), (bd.Resurrect, bd.Evolve, bd.Spell));
        Assert.Equal(resurrectCost + 7, ActionValidator.ComputeReservedEnergy(state, actions));
    }

    [Fact]
    public void Replacing_a_queued_resurrection_does_not_reserve_its_cost_twice()
    {
        var state = Game();
        state.Pawn("p1_narkuss").IsAlive = false;
        state.GetPlayer("p1")!.Energy = state.Pawn("p1_narkuss").RespawnCost;
        GameAction Revive(int x, int y) => new() { Type = ActionType.Resurrect, PawnId = "p1_king", TargetPawnId = "p1_narkuss", TargetPosition = new Position(x, y) };
        var queue = new List<GameAction> { Revive(7, 2) };
        Assert.True(new ActionValidator().ValidateActionInContext(state, "p1", Revive(6, 1), queue).IsValid);
    }

    [Fact]
    public void Queueing_replaces_a_pawns_move_and_drags_ally_spells_aimed_at_it()
    {
        var state = Game();
        state.Pawn("p1_shark").Position = new Position(6, 3);
        var queue = new List<GameAction>();
        ActionValidator.QueueAction(state, queue, TestGames.Cast("p1_shark", "swap", 6, 1));
        ActionValidator.QueueAction(state, queue, TestGames.Cast("p1_narkuss", "banana", 6, 6));
        var first = TestGames.Move("p1_narkuss", 6, 2);
        ActionValidator.QueueAction(state, queue, first);
        var removed = ActionValidator.QueueAction(state, queue, TestGames.Move("p1_narkuss", 3, 1));
        Assert.Contains(first, removed);
        Assert.Contains(removed, a => a.SpellId == "banana"); // (6,6) is 8 tiles away from (3,1)
        Assert.Equal(new Position(3, 1), queue.Single(a => a.SpellId == "swap").TargetPosition);
        Assert.Equal(2, queue.Count);
    }

    [Fact]
    public void Dedup_keeps_one_evolution_or_one_spell_per_pawn()
    {
        var queue = new List<GameAction> { TestGames.Cast("p1_narkuss", "banana", 6, 4), Evolve("p1_huz") };
        var removed = ActionValidator.ApplyDedup(queue, Evolve("p1_narkuss"));
        Assert.Equal("banana", Assert.Single(removed).SpellId);
        removed = ActionValidator.ApplyDedup(queue, Evolve("p1_huz"));
        Assert.Equal("p1_huz", Assert.Single(removed).TargetPawnId);
        Assert.Empty(queue);
    }

    [Fact]
    public void An_edit_may_not_break_a_submittable_turn()
    {
        var state = Game();
        var v = new ActionValidator();
        var ok = new List<GameAction> { TestGames.Move("p1_narkuss", 6, 3) };
        var broken = new List<GameAction> { TestGames.Move("p1_narkuss", 6, 3), TestGames.Move("p1_king", 6, 3) };
        Assert.False(v.KeepsTurnSubmittable(state, "p1", ok, broken).IsValid);
        Assert.True(v.KeepsTurnSubmittable(state, "p1", broken, broken).IsValid);
        Assert.False(v.CheckQueueKeepsTurnSubmittable(state, "p1", ok, TestGames.Move("p1_king", 6, 3)).IsValid);
        Assert.True(v.CheckQueueKeepsTurnSubmittable(state, "p1", ok, TestGames.Move("p1_king", 7, 3)).IsValid);
    }
}
