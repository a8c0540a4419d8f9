using Jaldeno.Core.Data;
using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;

namespace Jaldeno.Tests.Core;

/// <summary>Tower Defense boards and matches set up as the server does: Map_TD, the owner as "player1", enemies as "player2".</summary>
public static class TdGames
{
    /// <summary>One board: player1's king and defenders on team 0's spawns, player2's enemies on team 1's spawns.</summary>
    public static GameState Board(int energy, string[] defenders, params string[] enemies)
    {
        var map = MapDataLoader.GetMap("Map_TD")!.Clone();
        var state = new GameState
        {
            GameId = "td", Mode = GameMode.TDMultiplayer, IsTowerDefense = true, Map = map, MapId = map.MapId,
            BoardWidth = map.Width, BoardHeight = map.Height, Phase = GamePhase.Preparation,
        };
        state.Players.Add(new Player { Id = "player1", Name = "player1", Energy = energy, TeamId = 0, SlotIndex = 0 });
        state.Players.Add(new Player { Id = "player2", Name = "player2", TeamId = 1, SlotIndex = 1 });
        state.Pawns.Add(TestGames.Template("king").CreatePawn("player1", map.GetKingSpawn(0)!.Value.Position));
        var spawns = map.GetPawnSpawns(0);
        for (int i = 0; i < defenders.Length; i++)
            state.Pawns.Add(TestGames.Template(defenders[i]).CreatePawn("player1", spawns[i].Position));
        spawns = map.GetPawnSpawns(1);
        for (int i = 0; i < enemies.Length; i++)
            state.Pawns.Add(Enemy(enemies[i], spawns[i].Position));
        return state;
    }

    public static Pawn Enemy(string enemyId, Position pos)
    {
        var pawn = TestGames.Template(enemyId).CreatePawn("player2", pos);
        pawn.TeamId = 1;
        return pawn;
    }

    public static readonly List<TDSendableEnemy> Catalog =
    [
        new() { EnemyId = "wakz", DisplayName = "Wakz", SendCost = 3, IncomeBonus = 1, DispatchValue = 3 },
        new() { EnemyId = "sakor", DisplayName = "Sakor", SendCost = 6, IncomeBonus = 2, DispatchValue = 6 },
    ];

    /// <summary>A match of the given players, each on their own board with a king and a Narkuss.</summary>
    public static MultiboardGameState Match(int energy, params string[] playerIds)
    {
        var match = new MultiboardGameState { GameId = "td", EnemyCatalog = Catalog };
        foreach (var id in playerIds)
        {
            match.Players.Add(new TDPlayerState { PlayerId = id });
            match.Boards[id] = Board(energy, ["narkuss"]);
        }
        return match;
    }

    /// <summary>The resolver with the hooks the server hands in.</summary>
    public static TDMultiplayerResolver Resolver() => new()
    {
        GenerateEnemyAI = (board, enemyId) => new TowerDefenseAI().GenerateActions(board, enemyId),
        CreateEnemyPawn = (enemyId, ownerId, pos) => TestGames.Template(enemyId).CreatePawn(ownerId, pos),
        GetSpawnPositions = board => board.Map!.GetPawnSpawns(1).Select(s => s.Position).Where(p => board.GetPawnAt(p) == null).ToList(),
    };

    public static GameAction Send(string playerId, string enemyId) =>
        new() { Type = ActionType.SendEnemy, PawnId = playerId, SpellId = enemyId };
}
