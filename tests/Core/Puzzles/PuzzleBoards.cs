using Jaldeno.Core.Models;

namespace Jaldeno.Tests.Core;

/// <summary>Puzzles laid out as the editor stores them.</summary>
public static class PuzzleBoards
{
    /// <summary>Board of <paramref name="w"/> x <paramref name="h"/> normal tiles, with the given tiles set.</summary>
    public static PuzzleData Board(int w, int h, params (int X, int Y, TileType Type)[] tiles)
    {
        var p = new PuzzleData { PuzzleId = "test", GridWidth = w, GridHeight = h };
        p.Tiles = Enumerable.Repeat(TileType.Normal, w * h).ToList();
        foreach (var t in tiles) p.Tiles[t.Y * w + t.X] = t.Type;
        return p;
    }

    public static PuzzlePawnData At(string id, int x, int y, EvolutionLevel level = EvolutionLevel.Bronze) =>
        new() { PawnId = id, Position = new Position(x, y), Level = level };

    /// <summary>7x7: the enemy king walled in at (0,0) by holes, the player's king far off and one champion.</summary>
    public static PuzzleData TrappedKing(string champion, int cx, int cy, EvolutionLevel level = EvolutionLevel.Bronze)
    {
        var p = Board(7, 7, (1, 0, TileType.Hole), (0, 1, TileType.Hole), (1, 1, TileType.Hole));
        p.PlayerPawns.Add(At("king", 6, 6));
        p.PlayerPawns.Add(At(champion, cx, cy, level));
        p.EnemyPawns.Add(At("king", 0, 0));
        return p;
    }

    /// <summary>A puzzle game on an open 7x7 board: "player1" against the opponent "player2", no energy.</summary>
    public static GameState Game(params (string PlayerId, string PawnId, int X, int Y)[] pawns)
    {
        var map = new MapDefinition(7, 7) { MapId = "puzzle_test" };
        var state = new GameState { GameId = "puzzle_test", Mode = GameMode.Duel, Map = map, MapId = map.MapId, BoardWidth = 7, BoardHeight = 7, Phase = GamePhase.Preparation };
        state.Players.Add(new Player { Id = "player1", Name = "Player", TeamId = 0, SlotIndex = 0 });
        state.Players.Add(new Player { Id = "player2", Name = "AI", TeamId = 1, SlotIndex = 1 });
        foreach (var p in pawns)
            state.Pawns.Add(TestGames.Template(p.PawnId).CreatePawn(p.PlayerId, new Position(p.X, p.Y)));
        return state;
    }

    public static PlayerActions Turn(params GameAction[] actions) => TestGames.Actions("player1", actions);
}
