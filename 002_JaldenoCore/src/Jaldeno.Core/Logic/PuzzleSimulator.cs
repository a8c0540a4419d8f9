/*
 * Checks a stored puzzle's recorded solution by replaying it through the game engine. It builds a
 * GameState from the puzzle's tiles and pawn entries, then for each recorded turn it checks the
 * player's actions against the action budget and the validator, asks PuzzleAI for the enemy's
 * reply, and resolves both together with TurnResolver. After every resolved turn it re-seeds tile
 * energy and judges the board itself: the replay stops at the first win or loss. Every failure is
 * returned as a result with a code and message rather than thrown, except from CheckSetup, which
 * builds per-template sample pawns for PuzzleSetupRules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Jaldeno.Core.Models;
using Jaldeno.Core.Data;

namespace Jaldeno.Core.Logic
{
    /// <summary>
    /// Runs a stored puzzle's recorded solution through the real turn pipeline — the same
    /// `ActionValidator`, `TurnResolver` and `PuzzleAI` used by regular games — and
    /// verifies that the solution is valid, resolvable and ends in a win.
    /// </summary>
    public static class PuzzleSimulator
    {
        /// <summary>
        /// Passed to PuzzleAI as aiMaxEvaluations on each Verify run; the per-turn
        /// LastEvaluationCount values are summed into TotalEvaluations.
        /// </summary>
        private const int DefaultAiMaxEvaluations = 20000;

        /// <summary>
        /// Optional diagnostic logger. Stays null when no output is wanted.
        /// </summary>
        public static Action<string> Log;

        /// <summary>
        /// Replay the recorded solution. `IsSolved == true` means: every turn of the solution is
        /// legal, resolves under the engine's rules, and the enemy king is dead at the end of one
        /// of its turns.
        ///
        /// Pawn templates come from `PawnDataLoader`.
        /// </summary>
        public static PuzzleSimulationResult Verify(PuzzleData puzzle)
        {
            PawnExportData pawnData;
            try
            {
                // A template load failure becomes the "pawn_data_load_failed" result instead of
                // escaping to the caller.
                pawnData = PawnDataLoader.Load();
            }
            catch (Exception e)
            {
                return new PuzzleSimulationResult
                {
                    IsSolved = false,
                    FailureCode = "pawn_data_load_failed",
                    FailureMessage = "Could not load pawn templates: " + e.Message
                };
            }
            return VerifyWithPawnData(puzzle, pawnData);
        }

        /// <summary>
        /// Each turn runs in a fixed order: budget check, validation, AI reply, resolution, orb
        /// re-seeding, verdict; a failure at any step returns at once, and the turn number in
        /// messages is one-based.
        /// </summary>
        public static PuzzleSimulationResult VerifyWithPawnData(PuzzleData puzzle, PawnExportData pawnData)
        {
            GameState state;
            try
            {
                // BuildInitialState throws on a tile-count mismatch, an empty or unknown pawnId,
                // or duplicate template ids in ToDictionary; all of these surface here as
                // "invalid_state".
                state = BuildInitialState(puzzle, pawnData);
            }
            catch (Exception e)
            {
                return Fail("invalid_state", "Failed to build initial state: " + e.Message);
            }
            // Seeded before the first turn so the opening board already holds the energy pickups
            // that the validator and the AI see.
            SpawnTileEnergyOrbs(state);

            // Checked after the state is built, so a puzzle that is both malformed and unsolved
            // reports "invalid_state" first.
            if (puzzle.BestSolution == null || puzzle.BestSolution.Count == 0)
                return Fail("no_solution", "Puzzle has no recorded solution");

            int playerPawnCount = state.Pawns.Count(p => p.PlayerId == "player1");
            int enemyPawnCount = state.Pawns.Count(p => p.PlayerId == "player2");
            Log?.Invoke($"[PuzzleSim] Verify puzzle={puzzle.PuzzleId}, players={playerPawnCount} pawns, " +
                        $"enemies={enemyPawnCount} pawns, turns={puzzle.BestSolution.Count}");
            foreach (var pp in state.Pawns)
                Log?.Invoke($"[PuzzleSim]   pawn {pp.Id} (king={pp.IsKing}, alive={pp.IsAlive}) @ ({pp.Position.X},{pp.Position.Y}) lvl={pp.Level} duel={pp.DuelScore} mob={pp.Mobility}");

            var resolver = new TurnResolver();
            var validator = new ActionValidator();

            // A missing or zero ActionsPerTurn falls back to 3. With ActionsPerTurn 2 and
            // ActionsPerTurnBot 5, the bot value is out of range, so aiBudget becomes 2.
            int playerBudget = puzzle.ActionsPerTurn > 0 ? puzzle.ActionsPerTurn : 3;
            // AI budget — the puzzle's own enemy budget when it is in range, otherwise the
            // player's budget (at least one action).
            int aiBudget = puzzle.ActionsPerTurnBot >= 1 &&
                           puzzle.ActionsPerTurnBot <= 3
                ? puzzle.ActionsPerTurnBot
                : playerBudget;
            var ai = new PuzzleAI(new PuzzleAIConfig
            {
                actionsPerTurn = aiBudget,
                // The scenario's own goals — defaults to killing the enemy King.
                winConditions = puzzle.WinConditions ?? new List<PuzzleWinRuleData>
                {
                    new PuzzleWinRuleData { Condition = PuzzleWinConditionType.KillEnemyKing }
                },
                aiMaxEvaluations = DefaultAiMaxEvaluations
            });

            // Total AI evaluations over all turns.
            int totalEvaluations = 0;

            // Zero-based here; every message and TurnsPlayed adds one.
            var turnIndex = 0;
            foreach (var turn in puzzle.BestSolution)
            {
                // Recorded empty SpellId and TargetPawnId strings are turned into null so the
                // engine sees an absent value rather than an empty id.
                var playerActions = new PlayerActions { PlayerId = "player1" };
                foreach (var a in turn.Actions)
                {
                    playerActions.Actions.Add(new GameAction
                    {
                        Type = a.Type,
                        PawnId = a.PawnId,
                        TargetPosition = a.TargetPosition,
                        SpellId = string.IsNullOrEmpty(a.SpellId) ? null : a.SpellId,
                        TargetPawnId = string.IsNullOrEmpty(a.TargetPawnId) ? null : a.TargetPawnId
                    });
                }

                // The budget limits the number of distinct acting pawns, not actions: with a
                // budget of 3, four actions spread over two pawns pass, while single actions by
                // four pawns fail. Null or empty pawn ids are not counted.
                var distinctPawns = playerActions.Actions
                    .Select(a => a.PawnId).Where(s => !string.IsNullOrEmpty(s)).Distinct().Count();
                if (distinctPawns > playerBudget)
                {
                    return Fail("too_many_actions",
                        $"Turn {turnIndex + 1}: {distinctPawns} pawns acted, limit is {playerBudget}");
                }

                // Validated against the state as it stands before this turn resolves, so every
                // recorded action must be legal on the board left by the previous turn.
                var validation = validator.ValidateActions(state, playerActions);
                if (!validation.IsValid)
                {
                    return Fail("invalid_action",
                        $"Turn {turnIndex + 1}: player action rejected by validator " +
                        $"({validation.ErrorMessage})");
                }
                Log?.Invoke($"[PuzzleSim] === Turn {turnIndex + 1} ===");
                foreach (var a in playerActions.Actions)
                    Log?.Invoke($"[PuzzleSim]   PLAYER {a.Type} pawn={a.PawnId} target=({a.TargetPosition.X},{a.TargetPosition.Y}) spell={a.SpellId} targetPawn={a.TargetPawnId}");

                PlayerActions enemyActions;
                TurnResult result;
                try
                {
                    // The AI receives the player's chosen actions before it picks its counter, and
                    // the default token never cancels the search.
                    enemyActions = ai.GenerateCounterActions(state, "player2", playerActions, default(CancellationToken));
                    totalEvaluations += ai.LastEvaluationCount;
                }
                catch (Exception e)
                {
                    return Fail("ai_exception", $"Turn {turnIndex + 1}: AI failed ({e.Message})");
                }
                foreach (var a in enemyActions.Actions)
                    Log?.Invoke($"[PuzzleSim]   AI {a.Type} pawn={a.PawnId} target=({a.TargetPosition.X},{a.TargetPosition.Y}) spell={a.SpellId} targetPawn={a.TargetPawnId}");
                try
                {
                    // Both sides' actions are resolved in one call, and result.NewState replaces
                    // the working state for everything that follows.
                    result = resolver.Resolve(state, playerActions, enemyActions);
                }
                catch (Exception e)
                {
                    return Fail("resolver_exception", $"Turn {turnIndex + 1}: resolver failed ({e.Message})");
                }

                state = result.NewState;
                // Re-seeding after each resolution restores tile energy at each energy location;
                // the IncludesTileEnergy flag keeps it from being added twice to the same pickup.
                SpawnTileEnergyOrbs(state);

                var playerKing = state.GetKing("player1");
                var enemyKing = state.GetKing("player2");
                Log?.Invoke($"[PuzzleSim] After turn {turnIndex + 1}: phase={state.Phase}, playerKing.IsAlive={playerKing?.IsAlive}, enemyKing.IsAlive={enemyKing?.IsAlive}");
                // The event and pawn dumps sit behind one null check so their strings are not
                // built when logging is off.
                if (Log != null)
                {
                    foreach (var ev in result.Events)
                        Log("[PuzzleSim]     event " + ev.GetType().Name);
                    foreach (var pp in state.Pawns)
                        Log($"[PuzzleSim]     {pp.Id} alive={pp.IsAlive} @ ({pp.Position.X},{pp.Position.Y}) effects=[" +
                            string.Join(",", pp.StatusEffects.Select(e => e.Type + ":" + e.RemainingTurns)) + "]");
                }

                // The resolution phase may have ended the match; reset it and judge the
                // outcome here.
                state.Phase = GamePhase.Preparation;
                // Clearing the winner fields leaves EvaluatePuzzleOutcome as the only judge of the
                // turn.
                state.WinnerId = null;
                state.WinnerTeamId = -1;

                // A non-null verdict ends the replay, so a solution that wins early never plays
                // its remaining recorded turns.
                var solutionVerdict = EvaluatePuzzleOutcome(state, turnIndex + 1);
                if (solutionVerdict != null)
                {
                    solutionVerdict.TurnsPlayed = turnIndex + 1;
                    solutionVerdict.TotalEvaluations = totalEvaluations;
                    return solutionVerdict;
                }
                turnIndex++;
            }

            // Solution played out but the enemy King is still standing.
            return new PuzzleSimulationResult
            {
                IsSolved = false,
                FailureCode = "did_not_win",
                FailureMessage = $"After {puzzle.BestSolution.Count} turns the enemy king is still alive — solution doesn't win",
                TurnsPlayed = puzzle.BestSolution.Count,
                TotalEvaluations = totalEvaluations
            };
        }

        /// <summary>
        /// Win when the enemy king is gone; lose when the player's king (if it had one) died or
        /// every player pawn is dead; otherwise null (keep playing).
        /// </summary>
        private static PuzzleSimulationResult EvaluatePuzzleOutcome(GameState state, int turnsTaken)
        {
            // The win is checked first, so a turn in which both kings fall counts as solved. A
            // null enemy king also counts as a win.
            var enemyKing = state.GetKing("player2");
            if (enemyKing == null || !enemyKing.IsAlive)
                return new PuzzleSimulationResult { IsSolved = true };

            var playerKing = state.GetKing("player1");
            // Any player1 pawn flagged IsKing counts here, alive or not; a side that never had a
            // king skips the king-death loss and is judged only by the all-dead check below.
            bool playerHasKing = state.Pawns.Any(p => p.PlayerId == "player1" && p.IsKing);
            if (playerHasKing && (playerKing == null || !playerKing.IsAlive))
                return Fail("player_king_died", $"Player king died on turn {turnsTaken} — solution doesn't win");

            // Pawns that start dead via StartsDead count as dead here.
            if (!state.Pawns.Any(p => p.PlayerId == "player1" && p.IsAlive))
                return Fail("all_pawns_dead", $"All player pawns died on turn {turnsTaken} — solution doesn't win");

            return null;
        }

        /// <summary>
        /// Adds tileValue once to each energy location. A missing pickup is created with that
        /// amount, while an existing one without the flag is topped up: with EnergyTileValue 4, a
        /// pickup holding 2 becomes 6 and is flagged. A flagged pickup is left alone, so calling
        /// this again does not stack energy.
        /// </summary>
        private static void SpawnTileEnergyOrbs(GameState state)
        {
            if (state?.Map == null)
                return;
            // The fallback of 1 applies only to maps whose EnergyTileValue is zero or below; maps
            // built by BuildInitialState already default to 4.
            var tileValue = state.Map.EnergyTileValue > 0 ? state.Map.EnergyTileValue : 1;
            foreach (var pos in state.Map.EnergySpawnLocations)
            {
                var existing = state.EnergyPickups.FirstOrDefault(e => e.Position == pos);
                if (existing == null)
                {
                    state.EnergyPickups.Add(new EnergyPickup
                    {
                        Position = pos,
                        Amount = tileValue,
                        IncludesTileEnergy = true
                    });
                }
                else if (!existing.IncludesTileEnergy)
                {
                    existing.Amount += tileValue;
                    existing.IncludesTileEnergy = true;
                }
            }
        }

        // -- Setup rules ----------------------------------------------------------

        /// <summary>
        /// The editor's authoring constraints as machine-readable issues.
        /// Requires the pawn templates (for the pawn flags), like `Verify` does.
        /// </summary>
        public static List<PuzzleSetupIssue> CheckSetup(PuzzleData puzzle)
        {
            // Unlike Verify, a load failure here throws to the caller. Each template becomes a
            // sample player1 pawn at (0,0); null or id-less templates are skipped, and the first
            // template seen for an id wins.
            var pawnData = PawnDataLoader.Load();
            var byId = new Dictionary<string, Pawn>();
            foreach (var t in PawnDataLoader.GetAllTemplates(pawnData))
                if (t != null && !string.IsNullOrEmpty(t.Id) && !byId.ContainsKey(t.Id))
                    byId[t.Id] = t.CreatePawn("player1", new Position(0, 0));
            return PuzzleSetupRules.Check(puzzle, byId);
        }

        // -- Build the GameState from PuzzleData ---------------------------------

        private static GameState BuildInitialState(PuzzleData puzzle, PawnExportData pawnData)
        {
            // Tiles are row-major, so a 5x4 grid needs 20 entries and tile (x, y) sits at y * 5 +
            // x.
            if (puzzle.Tiles == null || puzzle.Tiles.Count != puzzle.GridWidth * puzzle.GridHeight)
                throw new Exception("Tile array size doesn't match grid dimensions");

            var map = new MapDefinition(puzzle.GridWidth, puzzle.GridHeight)
            {
                MapId = "puzzle_" + puzzle.PuzzleId,
                Name = puzzle.DisplayName ?? "Puzzle",
                Tiles = puzzle.Tiles.Select(t => (int)t).ToArray(),
                EnergyTileValue = puzzle.OrbsPerEnergyTile > 0 ? puzzle.OrbsPerEnergyTile : 4,
            };
            // Terrain/energy/king tiles are scenario environment: the simulation sees the same
            // spawns and energy points as the editor.
            int playerSpawnSlot = 0, enemySpawnSlot = 0;
            // The scan runs row by row, left to right, so non-king spawn slots are numbered in
            // that order per team; king spawns always take slot 0, with team 0 for the plain tile
            // types and team 1 for the Red ones.
            for (int y = 0; y < puzzle.GridHeight; y++)
            {
                for (int x = 0; x < puzzle.GridWidth; x++)
                {
                    var type = puzzle.Tiles[y * puzzle.GridWidth + x];
                    var pos = new Position(x, y);
                    switch (type)
                    {
                        case TileType.Energy:
                            map.EnergySpawnLocations.Add(pos);
                            break;
                        case TileType.KingStart:
                            map.SpawnPoints.Add(new SpawnPoint(pos, 0, isKingSpawn: true, 0, 0));
                            break;
                        case TileType.PawnStart:
                            map.SpawnPoints.Add(new SpawnPoint(pos, 0, isKingSpawn: false, playerSpawnSlot++, 0));
                            break;
                        case TileType.KingStartRed:
                            map.SpawnPoints.Add(new SpawnPoint(pos, 1, isKingSpawn: true, 0, 0));
                            break;
                        case TileType.PawnStartRed:
                            map.SpawnPoints.Add(new SpawnPoint(pos, 1, isKingSpawn: false, enemySpawnSlot++, 0));
                            break;
                    }
                }
            }

            // ToDictionary throws on a duplicate template id, which VerifyWithPawnData reports as
            // "invalid_state".
            var templatesById = PawnDataLoader.GetAllTemplates(pawnData)
                .ToDictionary(t => t.Id, t => t);

            // The ids "player1" and "player2" are the same fixed ids used for the turn actions,
            // the AI call and the king checks.
            var players = new List<Player>
            {
                new Player { Id = "player1", Name = "Player", Energy = puzzle.PlayerStartEnergy, SlotIndex = 0, TeamId = 0 },
                new Player { Id = "player2", Name = "AI", Energy = puzzle.EnemyStartEnergy, SlotIndex = 1, TeamId = 1 },
            };

            var pawns = new List<Pawn>();
            // Player pawns are added before enemy pawns, and summons are linked only once both
            // sides exist.
            BuildPawns(pawns, puzzle.PlayerPawns, "player1", templatesById);
            BuildPawns(pawns, puzzle.EnemyPawns, "player2", templatesById);
            SpellExecutor.LinkPlacedSummonsToOwners(pawns);

            // Scenario bombs, classified by the same pawnId lists BuildPawns used.
            var bombMarks = PuzzleSetupRules.BuildBombMarks(
                puzzle.BombMarks,
                puzzle.PlayerPawns.Select(e => e.PawnId).ToList(),
                puzzle.EnemyPawns.Select(e => e.PawnId).ToList());

            // TurnNumber starts at 0, and passive income is disabled, so energy comes only from
            // the start values and the pickups.
            return new GameState
            {
                BombMarks = bombMarks,
                GameId = "puzzle_" + puzzle.PuzzleId,
                BoardWidth = puzzle.GridWidth,
                BoardHeight = puzzle.GridHeight,
                MapId = map.MapId,
                Map = map,
                Mode = GameMode.Duel,
                Phase = GamePhase.Preparation,
                Players = players,
                Pawns = pawns,
                TurnNumber = 0,
                DisablePassiveIncome = true,
            };
        }

        /// <summary>
        /// Throws on an empty or unknown pawnId, naming the side and the entry index.
        /// </summary>
        private static void BuildPawns(List<Pawn> output, List<PuzzlePawnData> entries,
            string playerId, Dictionary<string, PawnTemplate> byId)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                if (string.IsNullOrEmpty(entry.PawnId))
                    throw new Exception($"{playerId} pawn entry {i}: empty pawnId");
                if (!byId.TryGetValue(entry.PawnId, out var template))
                    throw new Exception($"{playerId} pawn entry {i}: unknown pawnId '{entry.PawnId}'");

                var pawn = template.CreatePawn(playerId, entry.Position);
                // Stable instance ids so recorded actions targeting the pawn resolve.
                pawn.Id = $"{playerId}_{template.Id}_{i}";
                pawn.SetStartingLevel(entry.Level);
                // StartsDead is ignored for kings, so every king starts alive.
                if (entry.StartsDead && !pawn.IsKing)
                    pawn.IsAlive = false;

                foreach (var e in entry.StatusEffects)
                {
                    pawn.StatusEffects.Add(new StatusEffect
                    {
                        Type = e.Type,
                        Value = e.Value,
                        RemainingTurns = e.RemainingTurns,
                        SourcePawnId = ResolveSourceRef(e.SourcePawnRef)
                    });
                    // A Shield effect also sets Shield and ShieldPerTurn to its value; when an
                    // entry lists several Shield effects, the last one decides both.
                    if (e.Type == StatusEffectType.Shield)
                    {
                        pawn.Shield = e.Value;
                        pawn.ShieldPerTurn = e.Value;
                    }
                }
                output.Add(pawn);
            }
        }

        /// <summary>
        /// Maps a source reference of the form `player|enemy:pawnId:index` onto the instance id
        /// BuildPawns assigns (`playerId + "_" + pawnId + "_" + index`); any other shape gives null.
        /// </summary>
        private static string ResolveSourceRef(string sourceRef)
        {
            // The reference "enemy:<pawnId>:1" maps to "player2_<pawnId>_1". Only the player side
            // is checked; the pawnId and index parts are copied as they stand, without checking
            // that such a pawn exists.
            if (string.IsNullOrWhiteSpace(sourceRef))
                return null;
            var parts = sourceRef.Split(':');
            if (parts.Length != 3)
                return null;
            string playerId = parts[0] == "player" ? "player1"
                            : parts[0] == "enemy"  ? "player2"
                            : null;
            if (playerId == null)
                return null;
            return $"{playerId}_{parts[1]}_{parts[2]}";
        }

        /// <summary>
        /// Leaves TurnsPlayed and TotalEvaluations at their defaults; only the in-loop verdict and
        /// the "did_not_win" result fill them in.
        /// </summary>
        private static PuzzleSimulationResult Fail(string code, string message) => new PuzzleSimulationResult
        {
            IsSolved = false,
            FailureCode = code,
            FailureMessage = message,
        };
    }
}
