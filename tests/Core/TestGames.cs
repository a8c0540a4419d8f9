using Jaldeno.Core.Data;
using Jaldeno.Core.Models;

namespace Jaldeno.Tests.Core;

/// <summary>Game states set up as a caller does: templates from pawns.json on a map of maps.json.</summary>
public static class TestGames
{
    public static PawnTemplate Template(string id) =>
        PawnDataLoader.GetAllTemplates(PawnDataLoader.Load()).Single(t => t.Id == id);

    /// <summary>One player per team index of the map, each with its king and the given champions on its spawns.</summary>
    public static GameState Create(GameMode mode, string mapId, int energy, params string[][] championsPerPlayer)
    {
        var map = MapDataLoader.GetMap(mapId).Clone();
        var state = new GameState
        {
            GameId = "test", Mode = mode, Map = map, MapId = map.MapId,
            BoardWidth = map.Width, BoardHeight = map.Height, Phase = GamePhase.Preparation,
        };
        for (int team = 0; team < championsPerPlayer.Length; team++)
        {
            var playerId = "p" + (team + 1);
            state.Players.Add(new Player { Id = playerId, Name = playerId, Energy = energy, TeamId = team, SlotIndex = team });
            state.Pawns.Add(Template("king").CreatePawn(playerId, map.GetKingSpawn(team).Value.Position));
            var spawns = map.GetPawnSpawns(team);
            for (int i = 0; i < championsPerPlayer[team].Length; i++)
                state.Pawns.Add(Template(championsPerPlayer[team][i]).CreatePawn(playerId, spawns[i].Position));
        }
        foreach (var pawn in state.Pawns)
            pawn.TeamId = state.GetPlayer(pawn.PlayerId).TeamId;
        return state;
    }

    public static GameState Duel(params string[][] championsPerPlayer) =>
        Create(GameMode.Duel, "default", 10, championsPerPlayer);

    public static Pawn Pawn(this GameState state, string id) => state.Pawns.Single(p => p.Id == id);

    public static PlayerActions Actions(string playerId, params GameAction[] actions) =>
        new() { PlayerId = playerId, Actions = actions.ToList() };

    public static GameAction Move(string pawnId, int x, int y) =>
        new() { Type = ActionType.Move, PawnId = pawnId, TargetPosition = new Position(x, y) };

    public static GameAction Cast(string pawnId, string spellId, int x, int y) =>
        new() { Type = ActionType.CastSpell, PawnId = pawnId, SpellId = spellId, TargetPosition = new Position(x, y) };
}
