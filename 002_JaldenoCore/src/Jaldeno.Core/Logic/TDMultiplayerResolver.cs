/*
 * Advances a multiboard Tower Defense game by one turn. Resolve works on a clone: it credits
 * income on every live board, charges each sender, and fans each send out to every other live
 * player. It then runs each live board through the single-board TurnResolver, with the owner as
 * "player1" and an AI or empty "player2". After all boards resolve it pays kill bonuses, spawns
 * the dispatched enemies, eliminates players whose "player1" king is gone, and sets phase, winner
 * and placements. _globalEventOrder numbers every global event in the order the helpers run, so
 * their call order is fixed.
 */
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic;

/// <summary>
/// Resolves a Tower Defense multiplayer turn across all active boards.
/// Each player owns a private board; combat is resolved independently per board,
/// then results are dispatched globally (each player's sent enemies spawn on every
/// other active player's board).
/// </summary>
public class TDMultiplayerResolver
{
    /// <summary>
    /// One single-board resolver is reused for every board in turn.
    /// </summary>
    private readonly TurnResolver _turnResolver = new();
    /// <summary>
    /// Reset at the start of each Resolve and post-incremented by every helper, so global events
    /// are numbered 0, 1, 2… across income, sends, received enemies and eliminations.
    /// </summary>
    private int _globalEventOrder;

    /// <summary>
    /// Called once per live board with that board and the id "player2"; when unset, the enemy side
    /// submits no actions.
    /// </summary>
    public Func<GameState, string, PlayerActions>? GenerateEnemyAI { get; set; }
    /// <summary>
    /// Receives the enemy id, "player2" and the spawn position; the returned pawn's Id and Position
    /// are overwritten, and a null result skips that spawn.
    /// </summary>
    public Func<string, string, Position, Pawn>? CreateEnemyPawn { get; set; }
    /// <summary>
    /// When unset, GetDefaultSpawnPositions supplies the candidates.
    /// </summary>
    public Func<GameState, List<Position>>? GetSpawnPositions { get; set; }

    /// <summary>
    /// Resolves a complete Tower Defense multiplayer turn across all active boards.
    /// </summary>
    /// <param name="state">The multiboard game state.</param>
    /// <param name="allPlayerActions">Actions submitted by each player this turn, keyed by player ID.</param>
    /// <returns>
    /// A <see cref="MultiboardTurnResult"/> containing the new state, per-board turn results,
    /// and global events covering income, sends, received enemies and eliminations.
    /// </returns>
    public MultiboardTurnResult Resolve(MultiboardGameState state,
        Dictionary<string, PlayerActions> allPlayerActions)
    {
        // Every change below goes to this copy, which is returned as NewState.
        var newState = state.Clone();
        newState.TurnNumber++;
        newState.Phase = GamePhase.Combat;
        _globalEventOrder = 0;

        var result = new MultiboardTurnResult { NewState = newState, GlobalEvents = [] };

        // Income is credited before sends are processed, so energy gained this turn can already
        // pay for sends.
        DistributeIncome(newState, result);

        var pendingSends = ProcessSendActions(newState, allPlayerActions, result);
        // Targets are chosen now, but pawns are only placed after combat, so sent enemies first
        // act on a board during the next turn's combat.
        var dispatches = FairDispatch(newState, pendingSends);
        var boardResults = new Dictionary<string, TurnResult>();
        // Starts from players eliminated on earlier turns so EliminationOrder keeps counting
        // across turns.
        var eliminatedCount = newState.Players.Count(p => p.IsEliminated);

        foreach (var tdPlayer in newState.Players)
        {
            if (tdPlayer.IsEliminated) continue;

            var playerId = tdPlayer.PlayerId;
            var board = newState.Boards[playerId];

            // The owner's actions are rewritten to the board-local "player1" side, with sends
            // removed.
            var playerActions = ExtractBoardActions(allPlayerActions, playerId);

            // Every board's opposing side uses the fixed id "player2", the same prefix used for
            // spawned pawn ids and for counting kills.
            var enemyPlayerId = "player2";
            var enemyActions = GenerateEnemyAI != null ? GenerateEnemyAI(board, enemyPlayerId) : new PlayerActions { PlayerId = enemyPlayerId };

            var turnResult = _turnResolver.Resolve(board, new List<PlayerActions> { playerActions, enemyActions });
            // The board resolver may declare its own end of game; that is cleared here because
            // elimination and victory are decided globally below.
            turnResult.NewState.Phase = GamePhase.Preparation;
            turnResult.NewState.WinnerId = null;
            turnResult.NewState.WinnerTeamId = -1;

            newState.Boards[playerId] = turnResult.NewState;
            boardResults[playerId] = turnResult;
        }

        result.BoardResults = boardResults;

        // Runs after all boards resolve, because it reads the DeathEvents in their results.
        ApplyKillBonus(newState, boardResults);

        SpawnDispatchedEnemies(newState, dispatches, result);

        foreach (var tdPlayer in newState.Players)
        {
            if (tdPlayer.IsEliminated) continue;

            var board = newState.Boards[tdPlayer.PlayerId];
            var player1King = board.GetKing("player1");
            // A board is lost when its "player1" king is missing, dead, or at zero or negative
            // health.
            if (player1King == null || !player1King.IsAlive || player1King.Health <= 0)
            {
                eliminatedCount++;
                tdPlayer.IsEliminated = true;
                tdPlayer.EliminationOrder = eliminatedCount;
                // With 4 players, the first elimination gets placement 4 - 1 + 1 = 4 and the next
                // gets 3; two players lost in the same turn get consecutive placements in list
                // order.
                result.GlobalEvents.Add(new EliminationEvent
                {
                    Order = _globalEventOrder++,
                    PlayerId = tdPlayer.PlayerId,
                    Placement = newState.Players.Count - eliminatedCount + 1
                });
            }
        }

        var alivePlayers = newState.Players.Where(p => !p.IsEliminated).ToList();
        // If every remaining player fell in the same turn, the game finishes with no winner.
        if (alivePlayers.Count <= 1)
        {
            newState.Phase = GamePhase.Finished;
            if (alivePlayers.Count == 1)
            {
                newState.WinnerId = alivePlayers[0].PlayerId;
                result.WinnerId = alivePlayers[0].PlayerId;
            }
        }
        else
        {
            newState.Phase = GamePhase.Preparation;
        }

        // Recomputes placements for all players from EliminationOrder.
        AssignPlacements(newState);

        result.NewState = newState;
        return result;
    }

    /// <summary>
    /// On every board the owner's side is the player with id "player1"; returns null if it is
    /// absent.
    /// </summary>
    private static Player? GetBoardPlayer(GameState board)
    {
        return board.Players.FirstOrDefault(p => p.Id == "player1");
    }

    private void DistributeIncome(MultiboardGameState state, MultiboardTurnResult result)
    {
        foreach (var tdPlayer in state.Players)
        {
            if (tdPlayer.IsEliminated) continue;

            var player = GetBoardPlayer(state.Boards[tdPlayer.PlayerId]);
            if (player == null) continue;

            // IncomePerTurn is read before this turn's sends raise it, so a send's IncomeBonus
            // first pays out next turn.
            player.Energy += tdPlayer.IncomePerTurn;

            result.GlobalEvents.Add(new TDIncomeEvent
            {
                Order = _globalEventOrder++,
                PlayerId = tdPlayer.PlayerId,
                IncomeGained = tdPlayer.IncomePerTurn,
                NewEnergy = player.Energy,
                NewIncomePerTurn = tdPlayer.IncomePerTurn
            });
        }
    }

    /// <summary>
    /// Charges each sender's board energy, raises their income, records an EnemySentEvent, and
    /// returns the successful sends for dispatch.
    /// </summary>
    private List<PendingSend> ProcessSendActions(MultiboardGameState state,
        Dictionary<string, PlayerActions> allPlayerActions,
        MultiboardTurnResult result)
    {
        var sends = new List<PendingSend>();
        var maxSends = state.MaxSendsPerTurn;

        foreach (var tdPlayer in state.Players)
        {
            if (tdPlayer.IsEliminated) continue;

            var playerId = tdPlayer.PlayerId;
            if (!allPlayerActions.TryGetValue(playerId, out var actions)) continue;

            var player = GetBoardPlayer(state.Boards[playerId]);
            if (player == null) continue;

            // The cap counts submitted SendEnemy actions before lookup and affordability, so with
            // MaxSendsPerTurn 2 a third send is dropped even if one of the first two is unknown or
            // too expensive.
            var sendActions = actions.Actions
                .Where(a => a.Type == ActionType.SendEnemy)
                .Take(maxSends)
                .ToList();

            foreach (var sendAction in sendActions)
            {
                // The enemy id is carried in the action's SpellId field.
                var enemyId = sendAction.SpellId!;
                var catalogEnemy = state.EnemyCatalog.FirstOrDefault(e => e.EnemyId == enemyId);
                if (catalogEnemy == null) continue;

                // An unaffordable send is skipped silently; later, cheaper sends in the list can
                // still go through.
                if (player.Energy < catalogEnemy.SendCost) continue;

                player.Energy -= catalogEnemy.SendCost;
                tdPlayer.IncomePerTurn += catalogEnemy.IncomeBonus;

                sends.Add(new PendingSend
                {
                    SenderPlayerId = playerId,
                    EnemyId = enemyId,
                    CatalogEntry = catalogEnemy
                });

                result.GlobalEvents.Add(new EnemySentEvent
                {
                    Order = _globalEventOrder++,
                    SenderPlayerId = playerId,
                    EnemyId = enemyId,
                    Cost = catalogEnemy.SendCost,
                    NewIncome = tdPlayer.IncomePerTurn
                });
            }
        }

        return sends;
    }

    /// <summary>
    /// Each send produces one dispatch per other live player and adds its DispatchValue to that
    /// player's TotalEnemyValueReceived; with 4 live players, one send yields 3 dispatches.
    /// Liveness is as of turn start, because eliminations are only checked after combat.
    /// </summary>
    private List<EnemyDispatch> FairDispatch(MultiboardGameState state, List<PendingSend> sends)
    {
        var dispatches = new List<EnemyDispatch>();

        foreach (var send in sends)
        {
            var targets = state.Players
                .Where(p => !p.IsEliminated && p.PlayerId != send.SenderPlayerId)
                .ToList();

            if (targets.Count == 0) continue;

            foreach (var target in targets)
            {
                target.TotalEnemyValueReceived += send.CatalogEntry.DispatchValue;
                dispatches.Add(new EnemyDispatch { TargetPlayerId = target.PlayerId, Send = send });
            }
        }

        return dispatches;
    }

    /// <summary>
    /// One enemy bound for one target board.
    /// </summary>
    private struct EnemyDispatch
    {
        public string TargetPlayerId;
        public PendingSend Send;
    }

    /// <summary>
    /// A paid send waiting to be fanned out to targets.
    /// </summary>
    private struct PendingSend
    {
        public string SenderPlayerId;
        public string EnemyId;
        public TDSendableEnemy CatalogEntry;
    }

    private void SpawnDispatchedEnemies(MultiboardGameState state,
        List<EnemyDispatch> dispatches,
        MultiboardTurnResult result)
    {
        // Grouping by target gives each board its own shuffled list of spawn positions.
        var grouped = dispatches.GroupBy(d => d.TargetPlayerId);

        foreach (var group in grouped)
        {
            var targetPlayerId = group.Key;
            var board = state.Boards[targetPlayerId];

            var spawnPositions = GetSpawnPositions?.Invoke(board) ?? GetDefaultSpawnPositions(board);
            // Ordering by fresh random Guids shuffles the candidates, so spawn spots vary from
            // turn to turn.
            var positions = spawnPositions.OrderBy(_ => Guid.NewGuid()).ToList();

            var posIndex = 0;
            foreach (var dispatch in group)
            {
                // When a board receives more enemies than it has free positions, the extra ones
                // are dropped with no event.
                if (posIndex >= positions.Count) break;

                var spawnPos = positions[posIndex++];

                // The counter is advanced before the factory call, so a null pawn still consumes a
                // number; the "player2_" prefix is what ApplyKillBonus counts.
                var pawnId = $"player2_{dispatch.Send.EnemyId}_{++state.EnemyPawnCounter}";
                Pawn spawnedPawn;

                if (CreateEnemyPawn != null)
                {
                    spawnedPawn = CreateEnemyPawn(dispatch.Send.EnemyId, "player2", spawnPos);
                    // posIndex has already advanced, so this spawn's position is used up.
                    if (spawnedPawn == null) continue;
                    spawnedPawn.Id = pawnId;
                }
                else
                {
                    // Fallback stats when no factory hook is set.
                    spawnedPawn = new Pawn
                    {
                        Id = pawnId,
                        Name = dispatch.Send.CatalogEntry.DisplayName,
                        PlayerId = "player2",
                        TeamId = 1,
                        Position = spawnPos,
                        IsAlive = true,
                        Health = 1,
                        Mobility = 2,
                        DuelScore = 1,
                        Level = EvolutionLevel.Bronze
                    };
                }

                // Forces the chosen position even on pawns returned by the factory.
                spawnedPawn.Position = spawnPos;
                board.Pawns.Add(spawnedPawn);

                result.GlobalEvents.Add(new EnemyReceivedEvent
                {
                    Order = _globalEventOrder++,
                    ReceiverPlayerId = targetPlayerId,
                    SenderPlayerId = dispatch.Send.SenderPlayerId,
                    EnemyId = dispatch.Send.EnemyId,
                    SpawnPosition = spawnPos,
                    PawnId = spawnedPawn.Id
                });
            }
        }
    }

    /// <summary>
    /// Candidates are the empty, valid cells in the bottom three rows; an 8-wide, 10-high board
    /// yields rows 7 to 9, up to 24 cells.
    /// </summary>
    private static List<Position> GetDefaultSpawnPositions(GameState board)
    {
        var positions = new List<Position>();
        var width = board.BoardWidth;
        var height = board.BoardHeight;

        for (int x = 0; x < width; x++)
        {
            for (int y = height - 3; y < height; y++)
            {
                var pos = new Position(x, y);
                if (board.IsValidPosition(pos) && board.GetPawnAt(pos) == null)
                    positions.Add(pos);
            }
        }

        return positions;
    }

    /// <summary>
    /// Builds the board-local action list for a player; a player with no submitted entry gets an
    /// empty "player1" list.
    /// </summary>
    private PlayerActions ExtractBoardActions(Dictionary<string, PlayerActions> allPlayerActions, string playerId)
    {
        var boardActions = new PlayerActions { PlayerId = "player1" };

        if (!allPlayerActions.TryGetValue(playerId, out var playerActions))
        {
            return boardActions;
        }

        foreach (var action in playerActions.Actions)
        {
            if (action.Type == ActionType.SendEnemy)
                continue;

            var mappedAction = new GameAction
            {
                Type = action.Type,
                PawnId = RemapPawnId(action.PawnId, playerId),
                TargetPosition = action.TargetPosition,
                SpellId = action.SpellId,
                TargetPawnId = RemapPawnId(action.TargetPawnId, playerId)
            };

            boardActions.Actions.Add(mappedAction);
        }

        return boardActions;
    }

    /// <summary>
    /// For player "alice", "alice_knight" becomes "player1_knight"; ids without the "alice_"
    /// prefix, null or empty pass through unchanged.
    /// </summary>
    private static string? RemapPawnId(string? pawnId, string playerId)
    {
        if (string.IsNullOrEmpty(pawnId))
            return pawnId;

        if (pawnId.StartsWith(playerId + "_"))
            return "player1" + pawnId.Substring(playerId.Length);

        return pawnId;
    }

    /// <summary>
    /// Awards an energy bonus to each active board for every enemy pawn that player killed this turn.
    /// </summary>
    /// <param name="state">The current multiboard game state; player energy is updated in place.</param>
    /// <param name="boardResults">Per-board turn results containing the resulting kill events.</param>
    private void ApplyKillBonus(MultiboardGameState state, Dictionary<string, TurnResult> boardResults)
    {
        foreach (var (playerId, result) in boardResults)
        {
            var tdPlayer = state.GetPlayerState(playerId);
            if (tdPlayer == null || tdPlayer.IsEliminated) continue;

            // Counts deaths of spawned enemy pawns; 3 kills at a KillBonusEnergy of 5 add 15
            // energy.
            var kills = result.Events.Count(e => e is DeathEvent de && de.PawnId.StartsWith("player2_"));
            if (kills > 0 && state.KillBonusEnergy > 0)
            {
                var player = GetBoardPlayer(state.Boards[playerId]);
                if (player != null)
                    player.Energy += kills * state.KillBonusEnergy;
            }
        }
    }

    /// <summary>
    /// Earlier eliminations get worse placements: with 4 players and orders 1 and 2, the placements
    /// are 4 and 3. Live players, including the winner, get 0.
    /// </summary>
    private static void AssignPlacements(MultiboardGameState state)
    {
        var totalPlayers = state.Players.Count;
        var eliminated = state.Players.Where(p => p.IsEliminated).OrderBy(p => p.EliminationOrder).ToList();

        for (int i = 0; i < eliminated.Count; i++)
        {
            eliminated[i].Placement = totalPlayers - i;
        }

        foreach (var p in state.Players.Where(p => !p.IsEliminated))
        {
            p.Placement = 0;
        }
    }
}
