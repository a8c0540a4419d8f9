using Jaldeno.Core.Data;
using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;
using Xunit;

namespace Jaldeno.Tests.Core;

public class SpellPreviewTests
{
    /// <summary>Builds the scenario as the preview does and resolves all its turns.</summary>
    private static (GameState State, Dictionary<string, string> Ids) Play(string pawnId, string spellId, string variant = "")
    {
        var scenario = SpellPreviewScenarios.GetAll(pawnId, spellId).Single(s => (s.Variant ?? "") == variant);
        var state = SpellPreviewScenarios.BuildState(scenario, MapDataLoader.GetMap("default"),
            (id, playerId, position) => TestGames.Template(id).CreatePawn(playerId, position));
        for (int turn = 0; turn < scenario.Turns.Count; turn++)
        {
            var (one, two) = SpellPreviewScenarios.BuildTurn(scenario, turn);
            state = new TurnResolver().Resolve(state, one, two).NewState;
        }
        return (state, SpellPreviewScenarios.UnitIds(scenario));
    }

    [Fact]
    public void King_revive_preview_brings_narkuss_back_beside_the_king_for_four_orbs()
    {
        var (state, ids) = Play("king", "revive");

        var narkuss = state.Pawn(ids["A1"]);
        Assert.True(narkuss.IsAlive);
        Assert.Equal((new Position(8, 7), EvolutionLevel.Bronze), (narkuss.Position, narkuss.Level));
        Assert.Equal(SpellPreviewScenarios.StartEnergy - 4, state.GetPlayer(SpellPreviewScenarios.Player1)!.Energy);
    }

    [Theory]
    [InlineData("narkuss", "god", "", "C", true)]        // spells do not hurt the god
    [InlineData("narkuss", "god", "", "E1", false)]      // the god wins the duels around its landing tile
    [InlineData("sakor", "swag", "bond", "E2", false)]    // Gold slash leaps 4 tiles
    [InlineData("shark", "swap", "attaque", "K", false)]  // swap reaches the runner 6 tiles away
    [InlineData("wakz", "arrow", "", "K", false)]         // the arrow lands a turn later
    public void Preview_ends_as_its_scenario_tells(string pawnId, string spellId, string variant, string unit, bool alive)
    {
        var (state, ids) = Play(pawnId, spellId, variant);

        Assert.Equal(alive, state.Pawn(ids[unit]).IsAlive);
    }

    [Theory]
    [InlineData("sakor", "swag", "muuuuah", "E1", StatusEffectType.Immobile)]   // Gold Muuuuah covers 6 tiles
    [InlineData("lyegaia", "lyegaia_resurrect", "", "A1", StatusEffectType.Zombified)]  // the ally she raises comes back zombified
    public void Preview_leaves_its_effect_on_the_unit(string pawnId, string spellId, string variant, string unit, StatusEffectType effect)
    {
        var (state, ids) = Play(pawnId, spellId, variant);

        Assert.True(state.Pawn(ids[unit]).HasEffect(effect));
    }

    [Fact]
    public void Crystallised_jeel_freezes_neighbouring_enemies_in_place()
    {
        var (state, ids) = Play("jeel", "crystal");

        Assert.Equal(new Position(8, 7), state.Pawn(ids["E1"]).Position);
        Assert.Equal(new Position(7, 8), state.Pawn(ids["E2"]).Position);
    }

    [Fact]
    public void Slow_aura_takes_two_mobility_from_enemies_beside_jiraya()
    {
        var (state, ids) = Play("jiraya", "slow_aura");

        Assert.Equal(5 - 2, state.Pawn(ids["E1"]).EffectiveMobility);
        Assert.Equal(2 - 2, state.Pawn(ids["E2"]).EffectiveMobility);
    }

    [Theory]
    [InlineData("joel", "joel_plume")]                   // Gold joel walks 3 tiles instead of 1
    [InlineData("wartek_jaune", "wartek_j_instinct")]    // at 2 kills wartek walks 2 tiles
    public void Own_mobility_passive_lets_the_champion_walk_farther(string pawnId, string spellId)
    {
        var scenario = SpellPreviewScenarios.GetAll(pawnId, spellId).Single();
        var (state, ids) = Play(pawnId, spellId);

        Assert.Equal(scenario.Turns[0][0].Target, state.Pawn(ids["C"]).Position);
    }

    [Fact]
    public void Only_the_dagger_turns_energy_steals_into_duel_bonus()
    {
        var (bronze, bronzeIds) = Play("tioo", "steal");
        Assert.Equal(12, bronze.GetPlayer(SpellPreviewScenarios.Player1)!.Energy);
        Assert.False(bronze.Pawn(bronzeIds["C"]).HasEffect(StatusEffectType.DuelBonus));

        var (gold, goldIds) = Play("tioo", "dagger");
        Assert.Equal(2, gold.Pawn(goldIds["C"]).GetEffectValue(StatusEffectType.DuelBonus));
    }
}
