using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;
using Xunit;
using Xunit.Abstractions;
namespace Jaldeno.Tests.Core;
public class Probe2
{
    private readonly ITestOutputHelper o;
    public Probe2(ITestOutputHelper o) { this.o = o; }
    [Fact]
    public void Jeel()
    {
        var state = TestGames.Duel(new[] { "narkuss" }, new[] { "jeel" });
        var j = state.Pawn("p2_jeel");
        o.WriteLine(string.Join(",", j.AvailableSpells.Select(s => s.Id + ":" + s.RequiredLevel + ":" + s.GrantsPassiveEffect)) + " lvl " + j.Level);
        var r = new TurnResolver().Resolve(state, TestGames.Actions("p1"), TestGames.Actions("p2"));
        foreach (var e in r.Events) o.WriteLine(e.EventType + " " + System.Text.Json.JsonSerializer.Serialize((object)e));
        o.WriteLine(string.Join(",", r.NewState.Pawn("p2_jeel").StatusEffects.Select(s => s.Type + ":" + s.SourceSpellId)));
    }
}
