using Jaldeno.Core.Data;
using Jaldeno.Core.Models;
using Xunit;

namespace Jaldeno.Tests.Core;

public class DataLoadingTests
{
    [Fact]
    public void Pawns_and_maps_load_from_the_shipped_data()
    {
        var data = PawnDataLoader.Load();
        var all = PawnDataLoader.GetAllTemplates(data);
        var king = PawnDataLoader.GetKingTemplate(data);
        var champions = PawnDataLoader.GetChampionTemplates(data);

        Assert.True(king.IsKing);
        Assert.Equal(all.Count - 1, champions.Count);
        var narkuss = champions.Single(t => t.Id == "narkuss");
        var pawn = narkuss.CreatePawn("p1", new Position(2, 3));
        Assert.Equal("p1", pawn.PlayerId);
        Assert.Equal(new Position(2, 3), pawn.Position);
        Assert.Equal(narkuss.DuelScore, pawn.DuelScore);
        Assert.Equal(EvolutionLevel.Bronze, pawn.Level);
        Assert.Contains(pawn.AvailableSpells, s => s.Id == "banana");
        Assert.DoesNotContain(pawn.AvailableSpells, s => s.RequiredLevel > EvolutionLevel.Bronze);

        Assert.Equal("default", MapDataLoader.GetMap("default").MapId);
        Assert.Equal("default", MapDataLoader.GetMapForMode(GameMode.Duel).MapId);
        Assert.Equal("default_4p", MapDataLoader.GetMapForMode(GameMode.Singleplayer).MapId);
        Assert.Equal("Map_TD", MapDataLoader.GetMapForMode(GameMode.TDMultiplayer).MapId);
        Assert.Null(MapDataLoader.GetMap("missing"));

        var state = TestGames.Duel(new[] { "narkuss" }, new[] { "sakor" });
        Assert.Equal(4, state.Pawns.Count);
        Assert.All(state.Pawns, p => Assert.True(state.Map.IsWalkable(p.Position)));
    }
}
