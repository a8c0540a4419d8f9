using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;
using Xunit;
using Xunit.Abstractions;

namespace Jaldeno.Tests.Core;

public class Probe
{
    private readonly ITestOutputHelper o;
    public Probe(ITestOutputHelper o) { this.o = o; }
    private static Position P(int x, int y) => new(x, y);

    private void Dump(TurnResult r)
    {
        foreach (var e in r.Events) o.WriteLine(e.EventType + " " + System.Text.Json.JsonSerializer.Serialize((object)e));
        foreach (var p in r.NewState.Pawns) o.WriteLine($"{p.Id} {p.Position} alive={p.IsAlive} fx={string.Join(",", p.StatusEffects.Select(s => s.Type + ":" + s.Value))}");
    }

    [Theory]
    [InlineData("narkuss", 1, "banana", 6, 5)]
    [InlineData("narkuss", 2, "jetpack", 6, 4)]
    [InlineData("jiraya", 1, "hook", 6, 2)]
    [InlineData("wakz", 1, "arrow", 6, 5)]
    [InlineData("wakz", 2, "sound", 6, 1)]
    [InlineData("sakor", 2, "slash", 6, 3)]
    [InlineData("shark", 3, "shield", 7, 1)]
    [InlineData("kyria", 1, "kyria_minou", 6, 4)]
    [InlineData("huz", 1, "huz_bomb", 6, 3)]
    [InlineData("joel", 1, "joel_marque", 6, 1)]
    [InlineData("gobgg", 3, "boom", 6, 1)]
    [InlineData("wartek_violet", 1, "wartek_v_sniper", 6, 2)]
    public void Resolve(string id, int level, string spell, int x, int y)
    {
        var state = TestGames.Duel(new[] { id }, new[] { "jeel", "narkuss" });
        if (level > 1) state.Pawn("p1_" + id).SetStartingLevel((EvolutionLevel)level);
        state.Pawn("p2_jeel").Position = P(6, 5);
        state.Pawn("p2_narkuss").Position = P(7, 3);
        var a1 = TestGames.Actions("p1", TestGames.Cast("p1_" + id, spell, x, y));
        var a2 = TestGames.Actions("p2");
        var v = new ActionValidator().ValidateActions(state, a1);
        o.WriteLine("valid " + v.IsValid + " " + v.ErrorMessage);
        var r = new TurnResolver().Resolve(state, a1, a2);
        Dump(r);
        if (spell == "arrow") { o.WriteLine("--- turn 2"); Dump(new TurnResolver().Resolve(r.NewState, TestGames.Actions("p1"), a2)); }
    }
}
