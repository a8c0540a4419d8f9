using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;
using Xunit;

namespace Jaldeno.Tests.Core;

public class MovementAndSpellTests
{
    private static Position P(int x, int y) => new(x, y);

    [Fact]
    public void Paths_go_around_holes_and_blocked_pawns()
    {
        var state = TestGames.Duel(new[] { "narkuss" }, new[] { "jeel" });
        for (int x = 4; x <= 8; x++) state.Map.SetTile(x, 3, TileType.Hole);
        var dist = PathFinder.GetBfsDistances(state, P(6, 1));
        Assert.Equal(10, dist[P(6, 5)]); // round the wall through (3,3); 4 in a straight line
        Assert.False(dist.ContainsKey(P(6, 3)));
        var path = PathFinder.FindBfsPath(state, P(6, 1), P(6, 5));
        Assert.Equal(11, path.Count);
        Assert.All(path, p => Assert.True(state.IsValidPosition(p)));
        Assert.Equal(new[] { P(0, 0), P(1, 0), P(2, 0), P(2, 1) }, PathFinder.BuildStraightPath(P(0, 0), P(2, 1)));

        var blocked = new HashSet<Position> { P(5, 1), P(6, 0), P(6, 2) }; // only the east side stays open
        var tiles = PathFinder.GetMoveTiles(state, state.Pawn("p1_narkuss"), blocked);
        Assert.All(tiles, t => Assert.True(t.X >= 7));
        Assert.Contains(P(9, 1), tiles);
        Assert.DoesNotContain(P(10, 1), tiles);
    }

    [Theory]
    [InlineData("sakor", 0, 5)]
    [InlineData("sakor", 3, 10)] // Gold passive doubles mobility
    public void Reach_follows_effective_mobility(string id, int level, int reach)
    {
        var state = TestGames.Duel(new[] { id }, new[] { "jeel" });
        var pawn = state.Pawn("p1_" + id);
        pawn.Position = P(7, 7);
        if (level > 0) pawn.SetStartingLevel((EvolutionLevel)level);
        var tiles = PathFinder.GetMoveTiles(state, pawn);
        Assert.Equal(reach, tiles.Max(t => t.DistanceTo(P(7, 7))));
        Assert.DoesNotContain(P(7, 7), tiles);
    }

    [Fact]
    public void Huz_at_silver_can_move_to_his_own_bomb_marks()
    {
        var state = TestGames.Duel(new[] { "huz" }, new[] { "jeel" });
        var huz = state.Pawn("p1_huz");
        state.BombMarks.Add(new BombMark { OwnerPawnId = "p1_huz", Position = P(8, 9) });
        state.BombMarks.Add(new BombMark { OwnerPawnId = "p2_jeel", Position = P(2, 2) });
        Assert.DoesNotContain(P(8, 9), PathFinder.GetMoveTiles(state, huz));
        huz.SetStartingLevel(EvolutionLevel.Silver);
        Assert.Contains(P(8, 9), PathFinder.GetMoveTiles(state, huz));
        Assert.DoesNotContain(P(2, 2), PathFinder.GetMoveTiles(state, huz));
        Assert.True(new ActionValidator().ValidateActions(state, TestGames.Actions("p1", TestGames.Move("p1_huz", 8, 9))).IsValid);
        huz.StatusEffects.Add(new StatusEffect { Type = StatusEffectType.Paralysis, RemainingTurns = 1 });
        Assert.False(PathFinder.IsBombMarkMove(state, huz, P(8, 9)));
    }

    // caster p1 pawn at (7,7), cast at target
    [Theory]
    [InlineData("narkuss", 1, "banana", 7, 10, 9, "6,9 8,11")]            // rectangle 3x3 on the target
    [InlineData("narkuss", 2, "jetpack", 7, 10, 8, "6,9 8,11")]           // ring: the 3x3 without its centre
    [InlineData("sakor", 1, "slime", 7, 8, 3, "7,8 7,9 7,10")]            // line of 3 in front of the caster
    [InlineData("sakor", 1, "slime", 6, 7, 3, "6,7 5,7 4,7")]
    [InlineData("joel", 1, "joel_marque", 7, 7, 13, "7,9 6,8 9,7")]        // diamond of 2 around the caster
    [InlineData("jiraya", 3, "hook_gold", 7, 7, 21, "7,12 2,7")]           // cross of 5
    [InlineData("gobgg", 3, "boom", 7, 7, 57, "0,0 14,14 0,7 14,0")]       // star of 7 (8 lines)
    [InlineData("wartek_jaune", 1, "wartek_j_nuke", 5, 5, 16, "4,4 7,7")]  // 4x4 rectangle
    [InlineData("wartek_violet", 1, "wartek_v_raid", 5, 5, 8, "4,5 7,6")]  // 4x2 rectangle
    public void Spell_shapes_cover_their_tiles(string pawnId, int level, string spellId, int tx, int ty, int count, string some)
    {
        var spell = TestGames.Template(pawnId).Spells.Single(s => s.Id == spellId);
        Assert.True((int)spell.RequiredLevel <= level);
        var tiles = SpellExecutor.GetAffectedTiles(spell, P(7, 7), P(tx, ty));
        Assert.Equal(count, tiles.Distinct().Count());
        foreach (var t in some.Split(' ').Select(s => s.Split(',')))
            Assert.Contains(P(int.Parse(t[0]), int.Parse(t[1])), tiles);
        if (spell.Shape == SpellShape.Ring) Assert.DoesNotContain(P(tx, ty), tiles);
    }

    [Fact]
    public void Hook_pulls_the_first_enemy_of_the_line_next_to_the_caster()
    {
        var state = TestGames.Duel(new[] { "jiraya" }, new[] { "jeel", "wakz" });
        var jiraya = state.Pawn("p1_jiraya");
        jiraya.Position = P(7, 5);
        state.Pawn("p2_jeel").Position = P(7, 9);
        state.Pawn("p2_wakz").Position = P(7, 10);
        state.Map.SetTile(7, 6, TileType.Hole);
        var hook = jiraya.FindAvailableSpellById("hook");
        new SpellExecutor().Execute(state, jiraya, hook, P(7, 6));
        Assert.Equal(P(7, 7), state.Pawn("p2_jeel").Position); // (7,6) is a hole: lands on the next tile
        Assert.Equal(P(7, 10), state.Pawn("p2_wakz").Position);
    }

    [Fact]
    public void Opposite_enemy_hooks_that_meet_cancel_each_other()
    {
        var state = TestGames.Duel(new[] { "jiraya" }, new[] { "jiraya", "jeel" });
        var (a, b) = (state.Pawn("p1_jiraya"), state.Pawn("p2_jiraya"));
        a.Position = P(6, 3);
        b.Position = P(6, 9);
        var casts = new List<(Pawn, Spell, Position)> { (a, a.FindAvailableSpellById("hook"), P(6, 4)), (b, b.FindAvailableSpellById("hook"), P(6, 8)) };
        var results = new SpellExecutor().ExecuteDisplacementsSimultaneous(state, casts);
        Assert.All(results, r => Assert.IsType<HookClashEvent>(Assert.Single(r.Effects)));
        state.Pawn("p2_jeel").Position = P(6, 5);  // a's hook now stops on jeel, short of b's
        results = new SpellExecutor().ExecuteDisplacementsSimultaneous(state, casts);
        Assert.Equal(P(6, 4), state.Pawn("p2_jeel").Position);
        Assert.DoesNotContain(results.SelectMany(r => r.Effects), e => e is HookClashEvent);
    }

    [Fact]
    public void Laugh_sends_enemies_around_wakz_back_to_their_spawns()
    {
        var state = TestGames.Duel(new[] { "wakz" }, new[] { "jeel", "shark" });
        var wakz = state.Pawn("p1_wakz");
        wakz.SetStartingLevel(EvolutionLevel.Silver);
        wakz.Position = P(7, 7);
        state.Pawn("p2_jeel").Position = P(8, 8);
        state.Pawn("p2_shark").Position = P(7, 10);
        new SpellExecutor().Execute(state, wakz, wakz.FindAvailableSpellById("sound"), P(7, 7));
        Assert.Contains(state.Map.GetTeamSpawnPoints(1), s => s.Position == state.Pawn("p2_jeel").Position);
        Assert.Equal(P(7, 10), state.Pawn("p2_shark").Position);
    }

    [Fact]
    public void Damage_spares_allies_breaks_shields_and_marks_explode_later()
    {
        var state = TestGames.Duel(new[] { "huz" }, new[] { "jeel", "wakz" });
        var huz = state.Pawn("p1_huz");
        state.Pawn("p1_king").Position = P(7, 4);
        state.Pawn("p2_jeel").Position = P(8, 4);
        state.Pawn("p2_wakz").Position = P(6, 4);
        state.Pawn("p2_wakz").Shield = 1;
        var ex = new SpellExecutor();
        ex.Execute(state, huz, huz.FindAvailableSpellById("huz_bomb"), P(7, 4));
        Assert.Equal((true, false, true, 0), (state.Pawn("p1_king").IsAlive, state.Pawn("p2_jeel").IsAlive,
            state.Pawn("p2_wakz").IsAlive, state.Pawn("p2_wakz").Shield));
        Assert.Contains(state.BombMarks, m => m.OwnerPawnId == "p1_huz" && m.Position == P(7, 4));
        huz.SetStartingLevel(EvolutionLevel.Gold);
        ex.Execute(state, huz, huz.FindAvailableSpellById("huz_detonate"), huz.Position);
        Assert.Equal((true, false), (state.Pawn("p1_king").IsAlive, state.Pawn("p2_wakz").IsAlive));
    }

    [Fact]
    public void A_single_effect_stacks_cristallisation_and_keeps_other_casters_predator_marks()
    {
        var state = TestGames.Duel(new[] { "jeel" }, new[] { "joel" });
        var jeel = state.Pawn("p1_jeel");
        jeel.StatusEffects.Add(new StatusEffect { Type = StatusEffectType.Cristallisation, Value = 1, RemainingTurns = -1 });
        jeel.StatusEffects.Add(new StatusEffect { Type = StatusEffectType.PredatorMark, RemainingTurns = -1, SourcePawnId = "p2_joel" });
        int order = 0;
        var ex = new SpellExecutor();
        ex.ApplySingleStatusEffect(jeel, StatusEffectType.Cristallisation, 1, -1, "crystal", "p1_jeel", state, new TurnResult(), ref order);
        ex.ApplySingleStatusEffect(jeel, StatusEffectType.PredatorMark, 0, 1, "crystal", "p1_jeel", state, new TurnResult(), ref order);
        Assert.Equal(2, jeel.StatusEffects.Single(e => e.Type == StatusEffectType.Cristallisation).Value);
        Assert.Contains(jeel.StatusEffects, e => e.Type == StatusEffectType.PredatorMark && e.SourcePawnId == "p2_joel");
    }

    [Fact]
    public void Sniper_passes_allies_and_stops_at_the_first_enemy()
    {
        var state = TestGames.Duel(new[] { "wartek_violet" }, new[] { "jeel" });
        var wartek = state.Pawn("p1_wartek_violet");
        state.Pawn("p1_king").Position = P(6, 3);
        state.Pawn("p2_jeel").Position = P(6, 5);
        state.Pawn("p2_king").Position = P(6, 7);
        var res = new SpellExecutor().Execute(state, wartek, wartek.FindAvailableSpellById("wartek_v_sniper"), P(6, 2));
        Assert.Equal((true, false, true), (state.Pawn("p1_king").IsAlive, state.Pawn("p2_jeel").IsAlive, state.Pawn("p2_king").IsAlive));
        Assert.Equal(new[] { P(6, 2), P(6, 3), P(6, 4), P(6, 5) }, res.AffectedTiles);
    }
}
