/*
 * Chooses the AI side's actions for a puzzle turn by a bounded exhaustive simulation. Per-pawn
 * option lists (idle, move, move plus cast, evolve, resurrect) are built once. They are combined
 * over subsets of acting pawns with a mixed-radix counter, filtered by validation and queueing
 * checks, resolved with a TurnResolver against the player's known actions, and scored by a
 * heuristic over the resulting state. The best depth-1 candidates are then re-scored by a two-ply
 * lookahead that simulates plausible player replies and the AI's best answer to each. An
 * evaluation budget passed by reference bounds both phases, public static switches tune scoring
 * and option generation for every instance, and AimScriptedActions is a standalone helper that
 * retargets pawn-bound scripted actions onto tiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic
{
    /// <summary>AI player for puzzles. Evaluates all valid action combinations, picks the best one.</summary>
    public class PuzzleAI
    {
        /// <summary>
        /// Static debug sink shared by all instances; every call goes through a null-conditional
        /// invoke, so leaving it null silences the depth-1 and depth-2 ranking lines.
        /// </summary>
        public static Action<string> Log;

        // Static DuelCalculator to avoid repeated instantiation
        private static readonly DuelCalculator _duelCalc = new DuelCalculator();

        // Switches for puzzle-AI behaviours, all on by default.
        public static bool KingRoomTerm = true;           // score the AI king's escape room and distance from enemies
        /// <summary>
        /// Read in GeneratePawnOptions: when on, an AllyTargetOnly spell that is not self-targeted
        /// takes its targets from GetAllyTargets instead of the opponent-driven GetSpellTargets,
        /// and FollowAllyMoves then keeps such a cast on the ally if the ally moves.
        /// </summary>
        public static bool AllyTargetedSpells = true;     // AI can cast beneficial spells on allies
        /// <summary>
        /// Used only in GetSpellTargets for summons: with it on, tiles of the caster's own living
        /// allies that are neither summons nor movement-blocked leave the reserved set, so a summon
        /// can be planned onto a tile held by such an ally.
        /// </summary>
        public static bool AllyCanVacate = true;          // friendly pawns don't block summon tiles
        /// <summary>
        /// Has two effects: EvaluateWithLookahead builds the passive player reply from
        /// BuildDelayedSpellDodge instead of an empty action set, and ScoreResult scales a pending
        /// hit on a pawn that could still dodge by DodgeableDelayedHitFactor instead of counting it
        /// in full.
        /// </summary>
        public static bool DelayedSpellDodge = true;      // next-turn delayed impacts: full value only if the target can't escape
        /// <summary>
        /// When on, EvaluateWithLookahead appends up to two king-move sets from
        /// BuildKingFleeOptions to the player's continuation options, beyond the
        /// MaxPlayerOptionsDepth2 cap.
        /// </summary>
        public static bool KingFleeOptions = true;        // let king actually move (flee) in generated options
        /// <summary>
        /// When on and the passive reply was evaluated, its AI value seeds the depth-2 minimum, so
        /// the worst case can never exceed the score against a passive player.
        /// </summary>
        public static bool PassiveWorstCase = true;       // score passive self-reply by worst counter, not 0
        /// <summary>
        /// When off, ImmobilizeValue returns a flat 500 for every target, and SummonImmobilizeValue
        /// is ignored.
        /// </summary>
        public static bool ImmobilizeByTarget = true;     // immobilize value depends on the target (king, summon, escape dash)
        /// <summary>
        /// Base value before the escape-dash factor, so a summon that has an escape dash is worth
        /// 100 * 0.4 = 40 at the default.
        /// </summary>
        public static float SummonImmobilizeValue = 100f; // value of immobilizing an enemy summon
        /// <summary>
        /// Chooses between -2400 and -1200 in ScoreResult when a newly immobilized AI king can be
        /// reached next turn per KingInEnemyReachNextTurn; an unreachable pinned king costs -1200
        /// either way.
        /// </summary>
        public static bool PinnedKingInReachDoubled = true; // a pinned AI king in enemy reach costs double
        /// <summary>
        /// When on, GetSpellTargets adds the tiles of in-range enemies that the summon beats per
        /// SummonWinsDuel as summon targets, even though occupied tiles are otherwise reserved.
        /// </summary>
        public static bool SummonOntoEnemy = true;        // summons can spawn on an enemy (instant kill if it wins)

        /// <summary>Predesigned targeted actions bind to one pawn. Retargets them onto
        /// the target's planned tile (or its resurrect tile), moving the actor into cast
        /// range where needed.</summary>
        public static List<GameAction> AimScriptedActions(GameState state, List<GameAction> actions, List<GameAction> targetSideActions = null)
        {
            // Null state or actions yields an empty list; otherwise the list collects, in input
            // order, the clones that survive the checks below.
            var aimed = new List<GameAction>();
            if (actions == null || state == null) return aimed;
            // Casters with more than one scripted CastSpell are treated as holding alternatives:
            // each such cast must be in range from the caster's planned tile, and once one is kept
            // (castFollowed), later casts by that pawn are skipped. Example: casts A and B by one
            // pawn, A out of range and B in range, keep only B.
            var retargetableCasters = new HashSet<string>(actions.Where(c =>
                c.Type == ActionType.CastSpell).GroupBy(c => c.PawnId).Where(g => g.Count() > 1).Select(g => g.Key));
            // Pawns that already have a cast in the output; it is consulted only for multi-cast
            // casters.
            var castFollowed = new HashSet<string>();
            foreach (var original in actions)
            {
                var a = ActionValidator.CloneAction(original);
                if (a.Type == ActionType.CastSpell && retargetableCasters.Contains(a.PawnId) && castFollowed.Contains(a.PawnId)) continue;
                // Passed through unchanged when there is no target pawn, when TargetPosition has a
                // non-negative coordinate (treated as already aimed), or when the type is neither
                // Move nor CastSpell; only a position with both coordinates negative counts as
                // unaimed. A passed-through cast still marks its caster as followed.
                if (string.IsNullOrEmpty(a.TargetPawnId) || (a.TargetPosition.X >= 0 || a.TargetPosition.Y >= 0) || !(a.Type == ActionType.Move || a.Type == ActionType.CastSpell)) { if (a.Type == ActionType.CastSpell) castFollowed.Add(a.PawnId); aimed.Add(a); continue; }
                var target = state.Pawns.FirstOrDefault(p => p.Id == a.TargetPawnId); var actor = state.Pawns.FirstOrDefault(p => p.Id == a.PawnId);
                // Actions whose actor or target is absent from the state, or whose actor is dead,
                // are dropped rather than passed through.
                if (target == null || actor == null || !actor.IsAlive) continue;
                if (!target.IsAlive)
                {
                    // Target is dead. If the opponent resurrects it this turn, aim at the
                    // resurrect tile (follow-up casts only when that tile is in range).
                    var res = targetSideActions?.FirstOrDefault(r => r.Type == ActionType.Resurrect && r.TargetPawnId == target.Id);
                    // Only casts are redirected to a resurrect tile; a Move aimed at a dead pawn,
                    // or a cast with no matching Resurrect in targetSideActions, reaches the
                    // continue below and is dropped.
                    if (a.Type == ActionType.CastSpell && res != null)
                    {
                        var spell = actor.FindAvailableSpellById(a.SpellId);
                        // The caster's tile is its move already added to aimed, so a Move only
                        // counts when it comes before the cast in the input; otherwise the current
                        // position is used.
                        var casterPos = aimed.FirstOrDefault(m => m.Type == ActionType.Move && m.PawnId == actor.Id)?.TargetPosition ?? actor.Position;
                        int d = casterPos.DistanceTo(res.TargetPosition);
                        // A single-cast caster takes the resurrect tile without a range check; a
                        // multi-cast caster keeps the cast only when its spell is available and
                        // the distance lies within MinRange..Range.
                        if (!retargetableCasters.Contains(a.PawnId) || (spell != null && d <= spell.Range && d >= spell.MinRange))
                        { a.TargetPosition = res.TargetPosition; a.TargetPawnId = null; castFollowed.Add(a.PawnId); aimed.Add(a); }
                    }
                    continue;
                }
                // Use the target's planned tile when the target side has actions.
                var targetPos = targetSideActions != null && !target.IsMovementBlocked ? ActionValidator.PlannedPosition(target, targetSideActions) : target.Position;
                if (a.Type == ActionType.CastSpell)
                {
                    if (retargetableCasters.Contains(a.PawnId))
                    {
                        var spell = actor.FindAvailableSpellById(a.SpellId);
                        var casterPos = aimed.FirstOrDefault(m => m.Type == ActionType.Move && m.PawnId == actor.Id)?.TargetPosition ?? actor.Position;
                        int d = casterPos.DistanceTo(targetPos);
                        // An out-of-range alternative is dropped here without marking
                        // castFollowed, so the caster's next alternative still gets its chance.
                        if (spell == null || d > spell.Range || d < spell.MinRange) continue;
                    }
                    // Clearing TargetPawnId turns the cast into a plain tile-targeted action.
                    a.TargetPosition = targetPos; a.TargetPawnId = null; castFollowed.Add(a.PawnId); aimed.Add(a); continue;
                }
                // A scripted Move borrows its range from the first cast by the same pawn at the
                // same target. Without such a cast spell2 stays null, ReachableFrom is false for
                // every tile, and the move goes to the free tile nearest the target.
                var origFirst = actions.FirstOrDefault(c => c.Type == ActionType.CastSpell && c.PawnId == a.PawnId && c.TargetPawnId == a.TargetPawnId);
                var spell2 = origFirst != null ? actor.FindAvailableSpellById(origFirst.SpellId) : null;
                int range = spell2?.Range ?? 0, minRange = spell2?.MinRange ?? 0;
                bool ReachableFrom(Position from) { int dd = from.DistanceTo(targetPos); return spell2 != null && dd <= range && dd >= minRange; }
                // The move is dropped rather than kept in place, since the actor can already cast
                // from where it stands.
                if (ReachableFrom(actor.Position)) continue; // already in cast range: no move needed
                // Tiles of other living pawns are excluded, and the target's planned tile is added
                // even though the target itself is left out, so the actor never plans to end on
                // the target.
                var occupied = new HashSet<Position>(state.Pawns.Where(p => p.IsAlive && p.Id != actor.Id && p.Id != target.Id).Select(p => p.Position)); occupied.Add(targetPos);
                var tiles = PathFinder.GetMoveTiles(state, actor, null).Where(t => !occupied.Contains(t)).ToList();
                if (tiles.Count == 0) continue;
                var inRange = tiles.Where(ReachableFrom).ToList(); // just in range: no detour off the path
                // In-range tiles win, nearest to the actor first, ties by closeness to the target.
                // Example: actor at (0,0), target planned at (5,0), range 2, every tile on that
                // row reachable: (3,0) is the in-range tile nearest the actor, so the move goes
                // there. With no in-range tile, the reachable tile nearest the target is used.
                var dest = inRange.Count > 0 ? inRange.OrderBy(t => t.DistanceTo(actor.Position)).ThenBy(t => t.DistanceTo(targetPos)).First() : tiles.OrderBy(t => t.DistanceTo(targetPos)).First();
                // The move is emitted as a tile move and, unlike casts, does not touch
                // castFollowed.
                a.TargetPosition = dest; a.TargetPawnId = null; aimed.Add(a);
            }
            return aimed;
        }

        /// <summary>
        /// Value ScoreResult credits for each Paralysis, Freeze, Immobile or Stun newly applied to
        /// a player pawn. Example with the switch on: a king is worth 800, or 800 * 0.4 = 320 with
        /// an escape dash; a plain pawn 400 or 160.
        /// </summary>
        private static float ImmobilizeValue(Pawn pawn)
        {
            if (!ImmobilizeByTarget) return 500f;
            float value = pawn.IsSummon ? SummonImmobilizeValue : pawn.IsKing ? 800f : 400f;
            return pawn.HasEscapeDash ? value * 0.4f : value;
        }

        /// <summary>
        /// Picks the weight of the passive-player threat overlay from the win conditions: 0.1 when
        /// any of SurviveNTurns, DontLoseAnyPawn, KillAllEnemyChampions or CollectNOrbs is present,
        /// else 0.001 when KillEnemyKing is, else 0, which makes RunDepth1Search skip the extra
        /// simulation entirely.
        /// </summary>
        public PuzzleAI(PuzzleAIConfig config)
        {
            _config = config;
            // Additive threat-overlay bonus, weighted by the puzzle's win conditions.
            bool hasOtherGoal = config.winConditions.Exists(r => r.Condition == PuzzleWinConditionType.SurviveNTurns
                || r.Condition == PuzzleWinConditionType.DontLoseAnyPawn
                || r.Condition == PuzzleWinConditionType.KillAllEnemyChampions
                || r.Condition == PuzzleWinConditionType.CollectNOrbs);
            bool killKing = config.winConditions.Exists(r => r.Condition == PuzzleWinConditionType.KillEnemyKing);
            _threatBonusWeight = hasOtherGoal ? ThreatBonusWeight
                                : killKing ? ThreatBonusWeightKillKing : 0f;
        }

        private const float ThreatBonusWeight = 0.1f;
        private const float ThreatBonusWeightKillKing = 0.001f;
        /// <summary>
        /// Besides the per-action activity reward, this constant is reused as a flat score for Gold
        /// AI pawns, new AI shields, Paralyze-aura adjacency to non-kings and the CollectNOrbs
        /// per-living-player-pawn penalty.
        /// </summary>
        private const float ActionActivityBonus = 300f;
        /// <summary>
        /// Scales dodgeable delayed hits in ScoreResult and also weights the worst-case term of the
        /// depth-2 blend.
        /// </summary>
        private const float DodgeableDelayedHitFactor = 0.25f;

        // Threat overlay weight (used only for depth-1 candidate selection)
        private readonly float _threatBonusWeight;

        /// <summary>
        /// Supplies winConditions (scoring and overlay weight), aiMaxEvaluations (search budget)
        /// and actionsPerTurn (how many pawns act).
        /// </summary>
        private readonly PuzzleAIConfig _config;
        /// <summary>
        /// Applied per pawn after tiles are sorted toward the opponent; kings keep every move tile,
        /// and the opposing king's tile, its planned destination and a swap landing tile are
        /// re-added past the cap.
        /// </summary>
        private const int MaxMovesPerPawn = 8; // keeps combinations manageable with many pawns
        /// <summary>
        /// Caps targets per spell per move tile inside GetSpellTargets; summon-onto-enemy, straddle
        /// and relocation targets are appended after this cap.
        /// </summary>
        private const int MaxSpellTargets = 5; // keeps combinations manageable with many pawns
        /// <summary>
        /// One resolver is reused for every simulation in this instance.
        /// </summary>
        private readonly TurnResolver _turnResolver = new TurnResolver { ComputeMovePaths = false, ShareMapInSimulation = true }; // disable MoveEvent.Path lists + share Map ref in AI simulations
        /// <summary>
        /// Its state cache is opened on the root state at the start of each
        /// GenerateTopCounterActions call and closed in the finally block.
        /// </summary>
        private readonly ActionValidator _actionValidator = new ActionValidator();

        // Depth-2 lookahead limits
        private const int TopCandidatesForDepth2 = 15;
        /// <summary>
        /// Player continuation sets tried per depth-1 candidate, before king-flee options are
        /// appended.
        /// </summary>
        private const int MaxPlayerOptionsDepth2 = 8;
        /// <summary>
        /// Counts only combinations that resolved without error inside one FindBestAICounter call.
        /// </summary>
        private const int MaxAIOptionsDepth2 = 30;
        private const int MaxMovesPerPawnDepth2 = 4;
        private const int MaxSpellTargetsDepth2 = 3;

        // Value of room around the AI king. Two terms, each capped:
        //   escape        = K * min(|AIKing reachable tiles|, KingEscapeTileCap)
        //   enemy distance= K * min(nearest enemy-pawn dist to AIKing, KingEnemyDistanceCap)
        private const float KingEscapeTileValue = 20f;
        /// <summary>
        /// With these values the room term ranges from 0 to 8 * 20 + 6 * 12 = 232.
        /// </summary>
        private const int KingEscapeTileCap = 8;
        private const float KingEnemyDistanceValue = 12f;
        private const int KingEnemyDistanceCap = 6;

        /// <summary>
        /// How many game-states we evaluated during the most recent
        /// GenerateCounterActions / GenerateTopCounterActions call.
        /// </summary>
        public int LastEvaluationCount { get; private set; }

        /// <summary>
        /// For topN = 1 each return path of the implementation yields one entry, so index 0 exists;
        /// an idle action set comes back when nothing valid was found.
        /// </summary>
        public PlayerActions GenerateCounterActions(GameState state, string aiPlayerId, PlayerActions playerActions, CancellationToken ct = default)
        {
            var candidates = GenerateTopCounterActions(state, aiPlayerId, playerActions, 1, ct);
            return candidates[0];
        }

        /// <summary>
        /// Generate top-N valid AI action sets ranked by heuristic score.
        /// </summary>
        public List<PlayerActions> GenerateTopCounterActions(GameState state, string aiPlayerId, PlayerActions playerActions, int topN, CancellationToken ct = default)
        {
            // Silence TurnResolver.Log during the AI search so simulations don't log.
            var savedLog = TurnResolver.Log;
            // TurnResolver.Log is static, so it is swapped out for the whole search and restored
            // in finally, including when cancellation throws.
            TurnResolver.Log = null;
            // Paired with EndStateCache in the finally block, so the cache does not outlive this
            // call even when the search throws.
            _actionValidator.BeginStateCache(state);
            try
            { return GenerateTopCounterActionsImpl(state, aiPlayerId, playerActions, topN, ct); }
            finally { _actionValidator.EndStateCache(); TurnResolver.Log = savedLog; }
        }

        private List<PlayerActions> GenerateTopCounterActionsImpl(GameState state, string aiPlayerId, PlayerActions playerActions, int topN, CancellationToken ct)
        {
            // The budget counts resolved depth-1 candidates and every lookahead simulation; both
            // phases share evaluationCount by reference.
            var maxEvaluations = _config.aiMaxEvaluations;
            int evaluationCount = 0;
            LastEvaluationCount = 0;

            // === Phase 1: Depth-1 search - score all valid AI combinations ===
            var allCandidates = RunDepth1Search(state, aiPlayerId, playerActions, maxEvaluations, ref evaluationCount, ct);

            // No AI pawns, or no valid combination within budget, yields a single idle action set
            // from this path.
            if (allCandidates.Count == 0)
            {
                LastEvaluationCount = evaluationCount;
                return new List<PlayerActions> { new PlayerActions { PlayerId = aiPlayerId } };
            }

            // Sort by depth-1 score
            allCandidates.Sort((a, b) =>
            {
                // Descending score; List.Sort is not stable, so equal scores fall back to
                // CompareActionsSignature to keep the order reproducible between runs.
                int scoreCmp = b.Score.CompareTo(a.Score);
                if (scoreCmp != 0) return scoreCmp;
                return CompareActionsSignature(a.Actions, b.Actions);
            });

            // Log top-5 depth-1 candidates for debugging
            for (int ti = 0; ti < Math.Min(5, allCandidates.Count); ti++)
            {
                var tc = allCandidates[ti];
                // Pawn ids are shortened to their last underscore-separated segment for the log
                // only.
                string desc = tc.Actions.Actions.Count == 0 ? "NO_ACTION"
                    : string.Join(", ", tc.Actions.Actions.Select(a =>
                        $"{a.Type}:{a.PawnId.Split('_').Last()}:{a.SpellId ?? ""}@{a.TargetPosition}"));
                Log?.Invoke($"[PuzzleAI:Depth1] #{ti + 1} score={tc.Score:F0} actions=[{desc}]");
            }

            // === Phase 2: Depth-2 lookahead for top candidates ===
            // Skipped when the best candidate already wins, or no budget is left
            bool hasWinBaseline = allCandidates[0].Score >= 8000f;
            // Lookahead runs only when the best score is below 8000 (ScoreResult adds 8000
            // whenever the player king is dead), there is more than one candidate, and budget
            // remains.
            if (!hasWinBaseline && allCandidates.Count > 1 && evaluationCount < maxEvaluations)
            {
                // Take top N candidates for depth-2 evaluation
                int depth2Count = Math.Min(TopCandidatesForDepth2, allCandidates.Count);
                // Candidates past the first 15 are dropped from this path's result, so topN above
                // 15 returns at most 15 entries.
                var topCandidates = allCandidates.Take(depth2Count).ToList();

                // When the best candidate acts, the "no action" candidate is skipped.
                bool alreadyActing = allCandidates[0].Actions.Actions.Any(a =>
                    a.Type == ActionType.CastSpell || a.Type == ActionType.Evolve || a.Type == ActionType.Resurrect);

                var depth2Results = new List<ScoredCandidate>();

                // When the best candidate casts, evolves or resurrects, a candidate with zero
                // actions is skipped and never enters depth2Results; move-only candidates still
                // run.
                foreach (var candidate in topCandidates)
                {
                    // Skip any remaining no-action candidate once acting ones are covered
                    if (alreadyActing && candidate.Actions.Actions.Count == 0) continue;

                    // Out of budget: keep the depth-1 score.
                    float depth2Score;
                    if (evaluationCount >= maxEvaluations)
                    {
                        depth2Score = candidate.Score;
                    }
                    else
                    {
                        // The turn is resolved again because ScoredCandidate keeps only actions
                        // and score; this resolution is not counted against the budget.
                        var afterTurn1State = _turnResolver.Resolve(state, playerActions, candidate.Actions).NewState;
                        // Receives the depth-1 score as its base, so the lookahead adds to it
                        // rather than replacing it.
                        depth2Score = EvaluateWithLookahead(state, aiPlayerId, playerActions, candidate.Actions,
                            afterTurn1State, candidate.Score, maxEvaluations, ref evaluationCount, ct);
                    }
                    depth2Results.Add(new ScoredCandidate
                    {
                        Actions = candidate.Actions,
                        Score = depth2Score
                    });
                }

                // Re-sort by depth-2 score
                depth2Results.Sort((a, b) =>
                {
                    int cmp = b.Score.CompareTo(a.Score);
                    if (cmp != 0) return cmp;
                    return CompareActionsSignature(a.Actions, b.Actions);
                });

                // Log top-3 depth-2 results
                for (int di = 0; di < Math.Min(3, depth2Results.Count); di++)
                {
                    var dr = depth2Results[di];
                    string desc2 = dr.Actions.Actions.Count == 0 ? "NO_ACTION"
                        : string.Join(", ", dr.Actions.Actions.Select(a =>
                            $"{a.Type}:{a.PawnId.Split('_').Last()}:{a.SpellId ?? ""}@{a.TargetPosition}"));
                    Log?.Invoke($"[PuzzleAI:Depth2] #{di + 1} score={dr.Score:F0} actions=[{desc2}]");
                }

                var depth2Candidates = new List<PlayerActions>();
                // Returns the first topN of the re-sorted list; skipped candidates and those
                // outside the top 15 never appear here.
                for (int i = 0; i < Math.Min(topN, depth2Results.Count); i++)
                    depth2Candidates.Add(depth2Results[i].Actions);
                LastEvaluationCount = evaluationCount;
                return depth2Candidates;
            }

            // Fallback: return depth-1 results (already sorted)
            {
                // Reached when the best already scores 8000 or more, only one candidate exists, or
                // the budget ran out during phase 1.
                var fallback = new List<PlayerActions>();
                for (int i = 0; i < Math.Min(topN, allCandidates.Count); i++)
                    fallback.Add(allCandidates[i].Actions);
                LastEvaluationCount = evaluationCount;
                return fallback;
            }
        }

        /// <summary>
        /// Pairs an action set with its heuristic score for sorting.
        /// </summary>
        private struct ScoredCandidate
        {
            public PlayerActions Actions;
            public float Score;
        }

        /// <summary>
        /// Depth-1 search: score all valid AI action combinations against the player's actions.
        /// </summary>
        private List<ScoredCandidate> RunDepth1Search(GameState state, string aiPlayerId,
            PlayerActions playerActions, int maxEvaluations, ref int evaluationCount, CancellationToken ct)
        {
            var allCandidates = new List<ScoredCandidate>();
            var aiPawns = state.GetPlayerPawns(aiPlayerId).ToList();
            // No AI pawns gives an empty list, which the caller turns into an idle action set.
            if (aiPawns.Count == 0) return allCandidates;

            // Empty action set for the player side, used for the threat overlay: the candidate
            // resolved against a player who does nothing.
            var baseActions = new PlayerActions { PlayerId = playerActions.PlayerId };

            // Generate per-pawn valid options once.
            var perPawnOptions = new List<List<List<GameAction>>>();
            foreach (var pawn in aiPawns)
            {
                // Options are built once per pawn against the real player actions and reused in
                // every combination, so targets aim at the player's planned tiles.
                var pawnOptions = GeneratePawnOptions(state, pawn, aiPlayerId, playerActions, MaxMovesPerPawn, MaxSpellTargets);
                perPawnOptions.Add(pawnOptions);
            }

            // Build all combinations: for each combo of pawns taking actions, enumerate cartesian product
            int actingPawnCount = Math.Min(aiPawns.Count, _config.actionsPerTurn);
            // Every subset of exactly min(pawns, actionsPerTurn) pawns; fewer acting pawns are
            // still covered because each pawn's option list starts with the idle option. Example:
            // 3 pawns and 2 actions per turn give {0,1}, {0,2}, {1,2}.
            var pawnCombinations = GetCombinations(aiPawns.Count, actingPawnCount);

            bool wonViaKill = false; // stop once a line kills the player king with the AI king alive
            foreach (var combo in pawnCombinations)
            {
                if (wonViaKill) break;
                if (evaluationCount >= maxEvaluations) break;
                ct.ThrowIfCancellationRequested();

                // indices[k] is a mixed-radix counter into perPawnOptions[combo[k]].
                var counts = combo.Select(i => perPawnOptions[i].Count).ToArray();
                // indices[k] selects an option of pawn combo[k]; all start at 0, the idle option.
                var indices = new int[combo.Count];

                bool done = false;
                while (!done)
                {
                    // Budget and cancellation are checked before each combination, so a large
                    // product can stop mid-enumeration.
                    if (evaluationCount >= maxEvaluations) break;
                    ct.ThrowIfCancellationRequested();

                    // Build candidate from current indices
                    var candidate = new PlayerActions { PlayerId = aiPlayerId };
                    // Options concatenate in pawn order; within one pawn's option, its move
                    // precedes its cast, evolve or resurrect.
                    for (int k = 0; k < combo.Count; k++)
                        candidate.Actions.AddRange(perPawnOptions[combo[k]][indices[k]]);

                    // Ally-targeted spells follow the ally's planned move.
                    candidate = FollowAllyMoves(state, candidate);
                    // Validate the full combination
                    var validation = _actionValidator.ValidateActions(state, candidate);
                    // A candidate is scored only if the validator accepts it, no two AI pawns end
                    // on one tile, and its moves can be queued; rejected ones cost no budget.
                    if (validation.IsValid && !HasAlliedCollisions(state, aiPlayerId, candidate) && IsQueueable(state, aiPlayerId, candidate))
                    {
                        try
                        {
                            // The player's actions resolve together with the candidate, so the
                            // score reflects the simultaneous turn.
                            var result = _turnResolver.Resolve(state, playerActions, candidate);
                            float score = ScoreResult(result, state, aiPlayerId);
                            // Reward doing something: one bonus per casting, evolving or resurrecting action.
                            int actingPawns = candidate.Actions.Count(a =>
                                a.Type == ActionType.CastSpell || a.Type == ActionType.Evolve || a.Type == ActionType.Resurrect);
                            // Example: a move plus cast by one pawn and an evolve by another add 2
                            // * 300 = 600; plain moves add nothing.
                            score += actingPawns * ActionActivityBonus;
                            // Threat-overlay bonus: the same AI actions scored against a passive player.
                            if (_threatBonusWeight > 0)
                            {
                                // A second resolution against the empty player set; it is not
                                // counted in evaluationCount.
                                var threatBase = _turnResolver.Resolve(state, baseActions, candidate);
                                float threatBonus = ScoreResult(threatBase, state, aiPlayerId);
                                // Example with the 0.1 weight: a passive-player score of 12000
                                // adds 1200.
                                score += _threatBonusWeight * threatBonus;
                            }
                            // Only resolutions that did not throw are counted and kept; the catch
                            // below drops failures without a trace.
                            evaluationCount++;
                            allCandidates.Add(new ScoredCandidate
                            {
                                Actions = ClonePlayerActions(candidate),
                                Score = score
                            });
                            // A line that kills the player king while the AI king survives ends the search.
                            var playerKing = result.NewState.GetKing("player1");
                            var aiKing = result.NewState.GetKing(aiPlayerId);
                            // The player side is looked up by the literal "player1". break leaves
                            // only the inner loop; the outer loop then sees wonViaKill and stops,
                            // so the winning line is in the list and later combinations are never
                            // tried.
                            if (playerKing != null && !playerKing.IsAlive && aiKing != null && aiKing.IsAlive)
                            { wonViaKill = true; break; }
                        }
                        catch
                        {
                            // Action resolution failed
                        }
                    }
                    // IncrementIndices returns false after wrapping past the last option of every
                    // pawn, ending this combination.
                    done = !IncrementIndices(indices, counts);
                }
            }

            return allCandidates;
        }

        /// <summary>
        /// Phase 2: Depth-2 lookahead. After the AI resolves candidateAiActions against the original
        /// player actions, the player gets another turn. We simulate the player's responses
        /// (worst case over a few candidate option sets) and re-evaluate the resulting state from
        /// the AI's perspective.
        /// </summary>
        private float EvaluateWithLookahead(GameState originalState, string aiPlayerId,
            PlayerActions playerActions, PlayerActions candidateAiActions, GameState afterTurn1State,
            float depth1Score, int maxEvaluations, ref int evalCount, CancellationToken ct)
        {
            // The human side is fixed to the literal "player1" here, as in ScoreResult.
            string playerId = "player1"; // The "human/player" in puzzles

            // Generate plausible player continuation option sets
            var playerContOptions = GeneratePlayerOptionSets(afterTurn1State, playerId, MaxPlayerOptionsDepth2);

            // An empty list happens only when the player has no pawns, since
            // GeneratePlayerOptionSets otherwise adds an idle set; it returns a fixed 3750 bonus
            // without further simulation.
            if (playerContOptions.Count == 0)
            {
                // Player has no options left - very good for AI
                return depth1Score + 3750f;
            }

            // Passive reply: the player only dodges next turn's delayed impacts.
            var playerDodgeOptions = DelayedSpellDodge
                ? BuildDelayedSpellDodge(afterTurn1State, aiPlayerId, playerId)
                : new PlayerActions { PlayerId = playerId };

            // Flee sets are appended after the emptiness check and beyond the
            // MaxPlayerOptionsDepth2 cap.
            if (KingFleeOptions)
                playerContOptions.AddRange(BuildKingFleeOptions(afterTurn1State, playerId, aiPlayerId, 2));

            float passiveValue = float.MinValue;
            if (evalCount < maxEvaluations)
            {
                ct.ThrowIfCancellationRequested();
                // killBaseline is the state before turn 1, so kills from both turns count as new
                // kills in ScoreResult.
                passiveValue = FindBestAICounter(afterTurn1State, aiPlayerId, playerDodgeOptions,
                    maxEvaluations, ref evalCount, ct, originalState);
            }

            // Seeding with the passive value means the minimum below can only go down from it;
            // without the switch the minimum starts at float.MaxValue.
            float worstAIValue = PassiveWorstCase && passiveValue != float.MinValue
                ? passiveValue : float.MaxValue;

            // Each player continuation is answered by the AI's best counter and the minimum over
            // them is kept, a max-min over the sampled replies.
            foreach (var playerOpts in playerContOptions)
            {
                if (evalCount >= maxEvaluations) break;
                ct.ThrowIfCancellationRequested();

                float aiValue = FindBestAICounter(afterTurn1State, aiPlayerId, playerOpts,
                    maxEvaluations, ref evalCount, ct, originalState);
                if (aiValue < worstAIValue) worstAIValue = aiValue;
            }

            // Still MaxValue only when no reply could be evaluated, in which case the depth-1
            // score stands alone.
            if (worstAIValue == float.MaxValue)
                return depth1Score;

            // Blend the passive reply and the worst case on top of the depth-1 score.
            float childBest = passiveValue != float.MinValue ? passiveValue : worstAIValue;
            // Example: depth-1 1000, passive 2000, worst 800 give 1000 + 2000 * 0.5 + 800 * 0.25 =
            // 2200. Without a passive value, the worst case fills both terms.
            float blend = depth1Score + childBest * 0.5f + worstAIValue * DodgeableDelayedHitFactor;
            // In winning lines, each evolution earns an extra bonus.
            if (worstAIValue > 4000f)
            {
                // Example: a winning line (worst case above 4000) whose candidate evolves two
                // pawns gains 800.
                int evolutions = candidateAiActions.Actions.Count(a => a.Type == ActionType.Evolve);
                blend += evolutions * 400f;
            }
            return blend;
        }

        /// <summary>
        /// Generate plausible "what would a reasonable human do next?" option sets.
        /// Limited: ~maxSets options, each with up to a few moves.
        /// </summary>
        private List<PlayerActions> GeneratePlayerOptionSets(GameState state, string playerId, int maxSets)
        {
            var result = new List<PlayerActions>();
            var pawns = state.GetPlayerPawns(playerId).ToList();
            if (pawns.Count == 0) return result;

            // Each non-empty single-pawn option becomes one option set, up to maxSets.
            foreach (var pawn in pawns)
            {
                // The "player2" set is empty, so option generation sees no planned enemy moves and
                // aims only at current enemy tiles.
                var pawnOpts = GeneratePawnOptions(state, pawn, playerId,
                    new PlayerActions { PlayerId = "player2" }, // dummy opp: no move-target planning
                    maxMoves: MaxMovesPerPawnDepth2, maxTargets: MaxSpellTargetsDepth2);
                foreach (var opt in pawnOpts)
                {
                    // The idle option that heads every list is skipped; an idle baseline is added
                    // only if nothing else exists.
                    if (opt.Count == 0) continue;
                    var ps = new PlayerActions { PlayerId = playerId };
                    ps.Actions.AddRange(opt);
                    result.Add(ps);
                    // Sets are taken in pawn order, so the first pawn with many options can fill
                    // all maxSets slots and later pawns get none.
                    if (result.Count >= maxSets) return result;
                }
            }

            // If still nothing (everything blocked), include a "no action" baseline
            if (result.Count == 0)
                result.Add(new PlayerActions { PlayerId = playerId });

            return result;
        }

        /// <summary>
        /// Tiles hit by the caster side's delayed spells that fire within the next turn
        /// (TurnsRemaining &lt;= 1). Recomputed from the given state each call.
        /// </summary>
        private static HashSet<Position> DelayedImpactZoneNextTurn(GameState state, string casterPlayerId)
        {
            var zone = new HashSet<Position>();
            foreach (var pending in state.PendingDelayedSpells)
            {
                // Only spells landing within one turn form the zone; later ones are ignored here.
                if (pending.TurnsRemaining > 1) continue;
                var caster = state.Pawns.FirstOrDefault(p => p.Id == pending.CasterId);
                // Casters absent from the state or owned by another player contribute nothing.
                if (caster == null || caster.PlayerId != casterPlayerId) continue;
                var spell = caster.Spells.FirstOrDefault(s => s.Id == pending.SpellId);
                if (spell == null) continue;
                // Spells that resolve at the caster use its current tile, so a moved caster
                // carries its zone with it.
                var impactPos = spell.ResolvesAtCasterPosition ? caster.Position : pending.TargetPosition;
                // Affected tiles are computed from the caster's current position, unlike
                // ScoreResult, which uses the CasterPosition recorded with the pending spell.
                foreach (var t in SpellExecutor.GetAffectedTiles(spell, caster.Position, impactPos))
                    zone.Add(t);
            }
            return zone;
        }

        /// <summary>
        /// Player option: every player pawn standing in next turn's delayed-impact zone
        /// steps (or dashes, when movement is blocked) to the nearest free tile outside it.
        /// </summary>
        private PlayerActions BuildDelayedSpellDodge(GameState state, string aiPlayerId, string playerId)
        {
            var dodge = new PlayerActions { PlayerId = playerId };
            // No zone means an idle reply.
            var zone = DelayedImpactZoneNextTurn(state, aiPlayerId);
            if (zone.Count == 0) return dodge;

            // Every living pawn's tile starts as taken; as pawns dodge, origins are freed and
            // destinations claimed, so later dodgers see earlier choices.
            var taken = new HashSet<Position>(state.Pawns.Where(p => p.IsAlive).Select(p => p.Position));

            // Movement-blocked pawns qualify only with an escape dash; the king dodges first, then
            // pawns by ordinal id.
            foreach (var pawn in state.GetPlayerPawns(playerId)
                .Where(p => p.IsAlive && zone.Contains(p.Position) && (!p.IsMovementBlocked || p.HasEscapeDash))
                .OrderByDescending(p => p.IsKing)
                .ThenBy(p => p.Id, StringComparer.Ordinal)   // deterministic order
                .ToList())
            {
                // At most actionsPerTurn dodges; pawns past the cap stay in the zone.
                if (dodge.Actions.Count >= _config.actionsPerTurn) break;

                if (pawn.IsMovementBlocked)
                {
                    // A blocked pawn with no valid dash target stays put.
                    var escape = DashOutOf(state, pawn, zone, taken, playerId);
                    if (escape != null)
                    {
                        taken.Remove(pawn.Position);  // its origin frees for the rest of the search
                        taken.Add(escape.TargetPosition);
                        dodge.Actions.Add(escape);
                    }
                    continue;
                }

                Position? best = null;
                int bestDist = int.MaxValue;
                foreach (var t in PathFinder.GetMoveTiles(state, pawn, null))
                {
                    if (zone.Contains(t) || taken.Contains(t)) continue;
                    int dist = t.DistanceTo(pawn.Position);
                    // Nearest tile wins; on equal distance the smaller X, then the smaller Y.
                    // Example: (2,3) and (2,5) at the same distance keep (2,3).
                    if (best.HasValue && (dist > bestDist || (dist == bestDist &&
                        (t.X > best.Value.X || (t.X == best.Value.X && t.Y >= best.Value.Y)))))
                        continue;
                    best = t;
                    bestDist = dist;
                }
                // A free pawn with no open tile outside the zone stays put and adds no action.
                if (best.HasValue)
                {
                    taken.Remove(pawn.Position);  // same origin release
                    taken.Add(best.Value);
                    dodge.Actions.Add(new GameAction
                    {
                        Type = ActionType.Move,
                        PawnId = pawn.Id,
                        TargetPosition = best.Value
                    });
                }
            }
            return dodge;
        }

        /// <summary>
        /// "King flees" option sets for the depth-2 lookahead: the player's king moves to a
        /// free reachable tile, preferring the tiles farthest from the AI's non-king pawns.
        /// </summary>
        private static List<PlayerActions> BuildKingFleeOptions(GameState state, string playerId, string aiPlayerId, int count)
        {
            var options = new List<PlayerActions>();
            var king = state.GetKing(playerId);
            // A missing, dead or movement-blocked king yields no options.
            if (king == null || !king.IsAlive || king.IsMovementBlocked) return options;

            var threats = state.GetPlayerPawns(aiPlayerId).Where(p => p.IsAlive && !p.IsKing).Select(p => p.Position).ToList();
            // Without AI non-king pawns there is nothing to flee from, so no options.
            if (threats.Count == 0) return options;

            var occupied = new HashSet<Position>(state.Pawns.Where(p => p.IsAlive).Select(p => p.Position));

            // Tiles are ranked by distance to the nearest AI non-king pawn, farthest first, then
            // smaller X, then smaller Y, and the first count become single-move sets. Example: a
            // tile 4 from the nearest threat ranks before one 3 away.
            foreach (var (t, distToThreat) in PathFinder.GetReachableTiles(state, king.Position, king.EffectiveMobility)
                .Where(t => t != king.Position && !occupied.Contains(t))
                .Select(t => (t, threats.Min(p => p.DistanceTo(t))))
                .OrderByDescending(x => x.Item2)
                .ThenBy(x => x.t.X)
                .ThenBy(x => x.t.Y)
                .Take(count))
            {
                var ps = new PlayerActions { PlayerId = playerId };
                ps.Actions.Add(new GameAction { Type = ActionType.Move, PawnId = king.Id, TargetPosition = t });
                options.Add(ps);
            }

            return options;
        }

        // ===== Duel helpers: single source of truth =====
        // Beats(attackerScore, attackerWinsAll, target): does an attacker with this
        // duel score and WinAllDuels flag beat the target? Both WinAllDuels: attacker wins;
        // only one side WinAllDuels: that side wins. Default rule: attacker wins on score >=.
        private static bool Beats(int attackerScore, bool attackerWinsAll, Pawn target)
        {
            // Example without WinAllDuels on either side: attacker 5 against target effective
            // score 5 wins, 4 loses. If the target has the flag, the attacker wins only when it
            // has it too.
            bool tWin = target.HasEffect(StatusEffectType.WinAllDuels);
            if (tWin && attackerWinsAll) return true;
            if (tWin != attackerWinsAll) return attackerWinsAll;
            return attackerScore >= _duelCalc.GetEffectiveDuelScore(target);
        }
        /// <summary>
        /// A summon never has WinAllDuels here, so a target with it beats the summon; otherwise the
        /// spell's SummonDuelScore must reach the target's effective duel score.
        /// </summary>
        private static bool SummonWinsDuel(Spell spell, Pawn target)
        { return Beats(spell.SummonDuelScore, false, target); }

        // King-in-reach-next-turn check. "Reachable" includes:
        //  - walk-in via the enemy's effective mobility
        //  - caster-moving spells within mobility + range
        //  - Summon: enemy casts a summon whose duel wins vs King, at effective mobility + Range
        //  - Slam: enemy casts Slam area covering King's tile
        private static bool KingInEnemyReachNextTurn(GameState state, Pawn king)
        {
            // Invulnerability only blocks the slam check; walk-ins, dashes and summons still count
            // as reaching an invulnerable king.
            bool invuln = king.HasEffect(StatusEffectType.Invulnerability);
            foreach (var e in state.Pawns)
            {
                // Only living pawns of enemy players per AreEnemies are considered; the method
                // returns true on the first threat found.
                if (!e.IsAlive || !state.AreEnemies(e.PlayerId, king.PlayerId)) continue;
                int dist = e.Position.DistanceTo(king.Position);
                // A movement-blocked enemy gets mobility 0, leaving only its spell range as reach.
                int mob = e.IsMovementBlocked ? 0 : e.EffectiveMobility;
                int duelScore = _duelCalc.GetEffectiveDuelScore(e);
                bool eWin = e.HasEffect(StatusEffectType.WinAllDuels);

                // 1. Walk-in duel: enemy can physically land on King
                if (mob > 0 && dist <= mob && Beats(duelScore, eWin, king))
                    return true;

                // 2. Silenced/Stunned pawns can't cast - skip 3 and 4.
                if (e.HasEffect(StatusEffectType.Silence) ||
                    e.HasEffect(StatusEffectType.Stun))
                    continue;
                // Only enemies able to cast reach this loop. Slam reach adds half the larger area
                // side, rounded down: mobility 3, range 2 and a 3x1 area give 3 + 2 + 1 = 6.
                foreach (var s in e.Spells)
                {
                    if (s.IsPassive || e.FindAvailableSpellById(s.Id) == null) continue;
                    // reach = move distance + cast range (CasterMovesToTarget: walk then cast)
                    if (s.CasterMovesToTarget && dist <= mob + s.Range && Beats(duelScore, eWin, king)) return true;

                    // 3. Summon spell whose summon wins the duel vs King.
                    //    Reach = caster mob + spell Range.
                    if (s.Type == SpellType.Summon &&
                        !string.IsNullOrEmpty(s.SummonPawnId) &&
                        dist <= mob + s.Range && SummonWinsDuel(s, king))
                        return true;

                    // 4. Direct AoE slam: enemy can cast on King's tile and King isn't Invulnerable.
                    //    Skipped for NoDamage spells.
                    if (s.Type == SpellType.Slam && !s.NoDamage && !invuln &&
                        dist <= mob + s.Range + Math.Max(s.AreaWidth, s.AreaHeight) / 2) // approx radius
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Escape option for a blocked pawn: a castable caster-moving spell onto the nearest
        /// free valid tile outside the danger zone.
        /// </summary>
        private GameAction DashOutOf(GameState state, Pawn pawn, HashSet<Position> zone, HashSet<Position> taken, string playerId)
        {
            // Spells are tried in the pawn's order and the first with any valid tile wins.
            foreach (var spell in pawn.Spells)
            {
                // Only available, non-passive, caster-moving spells that are not self-targeted can
                // carry the pawn out.
                if (!spell.CasterMovesToTarget || spell.IsPassive || spell.SelfTarget || pawn.FindAvailableSpellById(spell.Id) == null) continue;

                var candidates = new List<Position>();
                // Scans the (2*Range+1) square around the pawn with no range or MinRange check
                // here; ValidateActions decides which tiles are castable.
                for (int dx = -spell.Range; dx <= spell.Range; dx++)
                    for (int dy = -spell.Range; dy <= spell.Range; dy++)
                    {
                        var p = new Position(pawn.Position.X + dx, pawn.Position.Y + dy);
                        if (!zone.Contains(p) && !taken.Contains(p) && state.IsValidPosition(p))
                            candidates.Add(p);
                    }

                // Nearest first, ties by smaller X then Y, so the first valid tile is the shortest
                // escape.
                candidates.Sort((a, b) =>
                {
                    int da = a.DistanceTo(pawn.Position), db = b.DistanceTo(pawn.Position);
                    if (da != db) return da.CompareTo(db);  // closest tile first
                    return a.X == b.X ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X);
                });

                foreach (var target in candidates)
                {
                    var action = new GameAction { Type = ActionType.CastSpell, PawnId = pawn.Id, SpellId = spell.Id, TargetPosition = target };
                    var check = new PlayerActions { PlayerId = playerId };
                    check.Actions.Add(action);
                    // Each candidate is validated alone, as a single-action set for the pawn's
                    // owner.
                    if (_actionValidator.ValidateActions(state, check).IsValid)
                        return action;
                }
            }
            // null when no spell gives a valid tile outside the zone.
            return null;
        }

        private float FindBestAICounter(GameState state, string aiPlayerId, PlayerActions playerActions,
            int maxEvaluations, ref int evalCount, CancellationToken ct, GameState killBaseline)
        {
            var aiPawns = state.GetPlayerPawns(aiPlayerId).ToList();
            // With no AI pawns the player's set is resolved against an idle AI and scored once; a
            // throwing resolution returns float.MinValue.
            if (aiPawns.Count == 0)
            {
                try
                {
                    var emptyAI = new PlayerActions { PlayerId = aiPlayerId };
                    var r = _turnResolver.Resolve(state, playerActions, emptyAI);
                    evalCount++;
                    return ScoreResult(r, state, aiPlayerId, killBaseline);
                }
                catch { return float.MinValue; }
            }

            var perPawnOptions = new List<List<List<GameAction>>>();
            foreach (var pawn in aiPawns)
            {
                // Options are rebuilt for the post-turn state against the given player set, with
                // the smaller depth-2 caps.
                var pawnOptions = GeneratePawnOptions(state, pawn, aiPlayerId, playerActions,
                    MaxMovesPerPawnDepth2, MaxSpellTargetsDepth2);
                perPawnOptions.Add(pawnOptions);
            }

            int actingPawnCount = Math.Min(aiPawns.Count, _config.actionsPerTurn);
            var pawnCombinations = GetCombinations(aiPawns.Count, actingPawnCount);

            float best = float.MinValue;
            int optionsTried = 0;
            foreach (var combo in pawnCombinations)
            {
                // Stops after 30 successful resolutions in this call or when the shared budget
                // runs out; invalid combinations do not count toward either.
                if (optionsTried >= MaxAIOptionsDepth2) break;
                if (evalCount >= maxEvaluations) break;
                ct.ThrowIfCancellationRequested();

                var counts = combo.Select(i => perPawnOptions[i].Count).ToArray();
                var indices = new int[combo.Count];

                bool done = false;
                while (!done)
                {
                    if (optionsTried >= MaxAIOptionsDepth2) break;
                    if (evalCount >= maxEvaluations) break;
                    ct.ThrowIfCancellationRequested();

                    var candidate = new PlayerActions { PlayerId = aiPlayerId };
                    for (int k = 0; k < combo.Count; k++)
                        candidate.Actions.AddRange(perPawnOptions[combo[k]][indices[k]]);

                    candidate = FollowAllyMoves(state, candidate);
                    var validation = _actionValidator.ValidateActions(state, candidate);
                    if (validation.IsValid && !HasAlliedCollisions(state, aiPlayerId, candidate) && IsQueueable(state, aiPlayerId, candidate))
                    {
                        try
                        {
                            var result = _turnResolver.Resolve(state, playerActions, candidate);
                            // killBaseline is passed through so kills are measured against the
                            // pre-lookahead state.
                            float s = ScoreResult(result, state, aiPlayerId, killBaseline);
                            optionsTried++;
                            evalCount++;
                            if (s > best) best = s;
                        }
                        catch { }
                    }
                    done = !IncrementIndices(indices, counts);
                }
            }
            // If nothing valid resolved, 0 is returned rather than float.MinValue, so the caller's
            // minimum treats it as a neutral value.
            return best != float.MinValue ? best : 0f;
        }

        // Generates the set of valid plausible options for one pawn (move, move + cast,
        // evolve, resurrect). Used for both AI and opponent-option generation.
        private List<List<GameAction>> GeneratePawnOptions(GameState state, Pawn pawn, string ownerId,
            PlayerActions opponentActions, int maxMoves, int maxTargets)
        {
            var options = new List<List<GameAction>>();
            // Index 0 is the idle option; combination enumeration relies on it for a selected pawn
            // that does nothing, and GeneratePlayerOptionSets skips it.
            options.Add(new List<GameAction>()); // empty option (idle)

            // moveTiles stays the full reachable set for membership checks after moveTilesList is
            // capped.
            var moveTiles = PathFinder.GetMoveTiles(state, pawn, null);
            var moveTilesList = moveTiles.ToList();

            // Any owner other than "player1" maps to "player1" as the opponent.
            var opponentId = ownerId == "player1" ? "player2" : "player1";

            // Opponent's current positions plus tiles its planned actions move pawns to.
            var plannedOpponentPositions = new HashSet<Position>(
                state.GetPlayerPawns(opponentId).Select(p => p.Position).ToList());

            // Tiles opposing actions move pawns onto or off this turn.
            var relocationTiles = new List<Position>();
            // Adds a tile both to the sort and target anchors and, once, to relocationTiles.
            void AddRelocation(Position p)
            {
                plannedOpponentPositions.Add(p);
                if (!relocationTiles.Contains(p)) relocationTiles.Add(p);
            }

            // Where the AI caster lands when it swaps with its own king.
            Position? kingVacatedEscape = null;

            if (opponentActions != null)
            {
                // Planned move destinations per pawn (last one wins on duplicates).
                var postMovePositions = new Dictionary<string, Position>();
                // The last move per pawn wins, and the dash origins and swap positions below start
                // from it.
                foreach (var act in opponentActions.Actions)
                    if (act.Type == ActionType.Move) postMovePositions[act.PawnId] = act.TargetPosition;
                foreach (var action in opponentActions.Actions)
                {
                    if (action.Type == ActionType.Move)
                    {
                        // A planned move destination becomes both an anchor and a relocation tile.
                        AddRelocation(action.TargetPosition);
                    }
                    else if (action.Type == ActionType.CastSpell)
                    {
                        var casterPawn = state.Pawns.FirstOrDefault(p => p.Id == action.PawnId);
                        if (casterPawn == null) continue;
                        var spell = casterPawn.FindAvailableSpellById(action.SpellId);
                        if (spell == null) continue;
                        if (spell.CasterMovesToTarget)
                        {
                            // A caster-moving spell both vacates the caster's post-move tile and
                            // occupies its target, so both are marked.
                            var casterFrom = postMovePositions.TryGetValue(casterPawn.Id, out var mp) ? mp : casterPawn.Position;
                            AddRelocation(casterFrom);
                            AddRelocation(action.TargetPosition);
                        }
                        // Summon-charge casts relocate pawns to the tiles given by
                        // TurnResolver.ComputeSummonChargeMoves.
                        if (spell.IsSummonCharge)
                        {
                            // Summon-charge moves pawns via ComputeSummonChargeMoves.
                            foreach (var cm in TurnResolver.ComputeSummonChargeMoves(state, new List<PlayerActions> { opponentActions }, casterPawn, spell, out _))
                                AddRelocation(cm.To);
                        }
                        if (spell.Type == SpellType.Summon && !string.IsNullOrEmpty(spell.SummonPawnId))
                        {
                            // Existing summons of this spell are found by id: the caster's player
                            // id, "_", the SummonPawnId, optionally followed by "_" and more.
                            var summonBase = casterPawn.PlayerId + "_" + spell.SummonPawnId;
                            foreach (var sp in state.Pawns)
                                if (sp.IsAlive && (sp.Id == summonBase || sp.Id.StartsWith(summonBase + "_")))
                                    AddRelocation(sp.Position);
                            AddRelocation(action.TargetPosition); // the summon appears at the target
                        }
                        if (spell.Type == SpellType.Swap)
                        {
                            // Swap moves BOTH pawns. The caster starts from its planned
                            // move destination if it has one.
                            var attackerPos = postMovePositions.ContainsKey(casterPawn.Id)
                                ? postMovePositions[casterPawn.Id] : casterPawn.Position;
                            AddRelocation(attackerPos);
                            AddRelocation(action.TargetPosition);
                            // Swapping with its own king moves that king onto the caster's tile.
                            var victim = state.Pawns.FirstOrDefault(p => p.PlayerId == casterPawn.PlayerId
                                && p.IsAlive && (postMovePositions.ContainsKey(p.Id) ? postMovePositions[p.Id] : p.Position) == action.TargetPosition);
                            // When the partner on the swap tile, after planned moves, is the
                            // caster's own king, that king lands on the caster's start tile; that
                            // tile is kept below as a move tile and straddle anchor.
                            if (victim != null && victim.IsKing)
                                kingVacatedEscape = attackerPos;
                        }
                    }
                }
            }

            // Opposing pawns with a passive summon-charge: add where their charge moves pawns.
            foreach (var chargePawn in state.Pawns.Where(p => p.IsAlive && !p.IsSummon && p.PlayerId == opponentId
                && p.HasAvailableSpell(s => s.IsPassive && s.IsSummonCharge)).ToList())
            {
                // Passive summon-charges of non-summon opponents are added even without a planned
                // cast, using the planned actions when present.
                var passive = chargePawn.FindAvailableSpell(s => s.IsPassive && s.IsSummonCharge);
                var oppSetList = opponentActions != null ? new List<PlayerActions> { opponentActions } : new List<PlayerActions>();
                foreach (var cm in TurnResolver.ComputeSummonChargeMoves(state, oppSetList, chargePawn, passive, out _))
                    AddRelocation(cm.To);
            }

            // Prefer move tiles nearest the opponent's (planned) positions.
            var sortTargets = plannedOpponentPositions.ToList();
            // Sorts by the distance to the nearest anchor, nearest first, before the next
            // statement trims non-kings to maxMoves tiles.
            if (sortTargets.Count > 0)
                moveTilesList.Sort((a, b) => sortTargets.Min(p => a.DistanceTo(p)).CompareTo(sortTargets.Min(p => b.DistanceTo(p))));
            // Kings keep every tile move.
            if (!pawn.IsKing && moveTilesList.Count > maxMoves)
                moveTilesList = moveTilesList.Take(maxMoves).ToList();

            // Always keep the tile of the opposing king, its planned move destination
            // and the swap landing tile, when reachable, even with the cap on.
            var opponentKing = state.GetKing(opponentId);
            // The opposing king's tile, its planned destination and the swap landing tile are
            // re-added when reachable, so the cap never hides them.
            if (opponentKing != null && opponentKing.IsAlive)
            {
                if (moveTiles.Contains(opponentKing.Position) && !moveTilesList.Contains(opponentKing.Position))
                    moveTilesList.Add(opponentKing.Position);
                if (opponentActions != null)
                {
                    var kingTargeter = opponentActions.Actions.FirstOrDefault(a => a.Type == ActionType.Move && a.PawnId == opponentKing.Id);
                    if (kingTargeter != null && moveTiles.Contains(kingTargeter.TargetPosition) && !moveTilesList.Contains(kingTargeter.TargetPosition))
                        moveTilesList.Add(kingTargeter.TargetPosition);
                }
                if (kingVacatedEscape is Position ke && moveTiles.Contains(ke) && !moveTilesList.Contains(ke))
                    moveTilesList.Add(ke);
            }

            // The current tile comes first and stands for "no move": it yields cast, evolve and
            // resurrect options without a Move.
            var baseMoveTiles = new List<Position> { pawn.Position };
            baseMoveTiles.AddRange(moveTilesList);

            // Stun also blocks casting and resurrection here, same as Silence.
            bool isSilenced = pawn.HasEffect(StatusEffectType.Silence) || pawn.HasEffect(StatusEffectType.Stun);
            // A missing player record means 0 energy.
            int ownerEnergy = state.Players.FirstOrDefault(p => p.Id == ownerId)?.Energy ?? 0;
            // Non-king, non-summon pawns below Gold evolve when energy allows.
            bool canEvolve = false;
            int evolveCost = 0;
            // Only non-king, non-summon pawns below Gold; a pawn with any EvolvesOnCast spell
            // never gets an explicit Evolve option.
            if (!pawn.IsKing && !pawn.IsSummon && pawn.Level < EvolutionLevel.Gold)
            {
                bool hasEvolvesOnCast = pawn.Spells.Any(s => s.EvolvesOnCast);
                if (!hasEvolvesOnCast)
                {
                    // A Bronze pawn pays its Silver cost, any other level below Gold its Gold
                    // cost; a negative cost disables evolving. Example: energy 5 with cost 3
                    // allows it, cost 6 does not.
                    evolveCost = pawn.Level == EvolutionLevel.Bronze ? pawn.EvolutionCostSilver : pawn.EvolutionCostGold;
                    if (evolveCost >= 0 && ownerEnergy >= evolveCost)
                        canEvolve = true;
                }
            }

            // Resurrect options for dead non-king pawns (only King can resurrect).
            var deadRespawnable = new List<Pawn>();
            // Only a king that can cast resurrects; each dead non-king ally is checked against
            // energy separately, so costs are not summed across options.
            if (pawn.IsKing && !isSilenced)
                foreach (var dead in state.Pawns.Where(p => p.PlayerId == ownerId && !p.IsAlive && !p.IsKing))
                {
                    int cost = dead.RespawnCost;
                    if (ownerEnergy >= cost) deadRespawnable.Add(dead);
                }

            // No spell options when silenced
            var availableSpells = isSilenced
                ? new List<Spell>()
                : pawn.AvailableSpells.Where(s => !s.IsPassive).ToList();

            // No own Kill-aura summon alive while a Kill-aura summon spell is available:
            // only that summon is placed, other summon spells are skipped.
            bool canPlaceKillSummon = !state.Pawns.Any(p => p.IsAlive && p.IsSummon && p.SummonOwnerPawnId == pawn.Id
                && pawn.Spells.Any(sp => !string.IsNullOrEmpty(sp.SummonPawnId) && p.Id.Contains(sp.SummonPawnId)
                    && sp.SummonAuraType == SummonAuraType.Kill))
                && availableSpells.Any(s => s.Type == SpellType.Summon && s.SummonAuraType == SummonAuraType.Kill);
            // Summon-charge spells need a summon of this pawn on the board.
            bool hasOwnSummon = state.Pawns.Any(p => p.IsAlive && p.IsSummon && p.SummonOwnerPawnId == pawn.Id);

            // Each tile contributes a move-only option (except the current tile), one
            // move-plus-cast per spell target, an evolve and resurrect options. Example: 3 move
            // tiles plus the current tile, one spell with 2 targets per tile and no evolve give 1
            // idle + 3 moves + 8 casts = 12 options.
            foreach (var t in baseMoveTiles)
            {
                GameAction moveAction = t == pawn.Position ? null
                    : new GameAction { Type = ActionType.Move, PawnId = pawn.Id, TargetPosition = t };
                if (moveAction != null)
                    options.Add(new List<GameAction> { moveAction });

                // Only non-passive spells go into AI plan. Passive spells are triggered by runtime events.
                foreach (var spell in availableSpells)
                {
                    // A summon-charge needs a living summon of this pawn.
                    if (spell.IsSummonCharge && !hasOwnSummon) continue;
                    // While canPlaceKillSummon holds, non-Kill summon spells are skipped, so the
                    // Kill-aura summon is the only summon placed.
                    if (spell.Type == SpellType.Summon && !string.IsNullOrEmpty(spell.SummonPawnId)
                        && spell.SummonAuraType != SummonAuraType.Kill && canPlaceKillSummon) continue;
                    // Allied-targeted beneficial spells.
                    bool allyTarget = AllyTargetedSpells && spell.AllyTargetOnly && !spell.SelfTarget;
                    // Targets are computed from tile t, the pawn's position after the optional
                    // move.
                    List<Position> targets = allyTarget ? GetAllyTargets(t, spell, state, pawn)
                        : GetSpellTargets(t, spell, state, plannedOpponentPositions, maxTargets, pawn);
                    // Also aim at and around the swap landing tile along both axes.
                    if (kingVacatedEscape.HasValue && !spell.SelfTarget && !allyTarget
                        && spell.Type != SpellType.Summon && spell.Type != SpellType.Swap)
                    {
                        // Adds ko and tiles up to max(1, AreaWidth) away along its row and column;
                        // the center is left out for spells excluding it. Example: span 1 adds ko
                        // and its four orthogonal neighbours.
                        var ko = kingVacatedEscape.Value;
                        int span = Math.Max(1, spell.AreaWidth);
                        var straddle = new HashSet<Position>(targets);
                        for (int dd = -span; dd <= span; dd++)
                        {
                            if (dd == 0 && spell.ExcludeCenterFromAoE) continue;
                            straddle.Add(new Position(ko.X + dd, ko.Y));
                            straddle.Add(new Position(ko.X, ko.Y + dd));
                        }
                        if (!spell.ExcludeCenterFromAoE) straddle.Add(ko);
                        foreach (var fin in straddle)
                        {
                            if (targets.Contains(fin)) continue;
                            // Straddle tiles must still be within MinRange..Range of t and
                            // walkable unless the spell may target non-walkable tiles.
                            int reach = t.DistanceTo(fin);
                            if (reach < spell.MinRange || reach > spell.Range) continue;
                            if (!spell.CanTargetNonWalkable && !state.IsValidPosition(fin)) continue;
                            targets.Add(fin);
                        }
                    }
                    // Relocation targets are added beyond maxTargets, since the trim happened
                    // inside GetSpellTargets.
                    if (relocationTiles.Count > 0 && !spell.SelfTarget && !allyTarget
                        && spell.Type != SpellType.Summon && spell.Type != SpellType.Swap)
                        AddRelocationTargets(targets, t, spell, state, relocationTiles);
                    // Each target becomes its own option, with the move first when the pawn moves.
                    foreach (var tt in targets)
                    {
                        var castAction = new GameAction { Type = ActionType.CastSpell, PawnId = pawn.Id, SpellId = spell.Id, TargetPosition = tt };
                        var combined = new List<GameAction>();
                        if (moveAction != null) combined.Add(moveAction);
                        combined.Add(castAction);
                        options.Add(combined);
                    }
                }

                // Evolution option
                if (canEvolve)
                {
                    var evo = new List<GameAction>();
                    if (moveAction != null) evo.Add(moveAction);
                    // Evolve targets the pawn itself.
                    evo.Add(new GameAction { Type = ActionType.Evolve, PawnId = pawn.Id, TargetPawnId = pawn.Id });
                    options.Add(evo);
                }

                // King resurrect: one option per dead non-king pawn x spawn tile next to the king's tile.
                var spawnTiles = deadRespawnable.Count > 0 ? GetResurrectSpawnTiles(state, t, ownerId) : null;
                // Spawn tiles are taken around tile t, the king's position after its optional
                // move, so each move tile gives its own resurrect options, one per dead pawn and
                // spawn tile.
                foreach (var deadPawn in deadRespawnable)
                {
                    // Free tile, else the (-1,-1) placeholder.
                    var tilesToTry = spawnTiles.Count > 0 ? spawnTiles : new List<Position> { new Position(-1, -1) };
                    foreach (var spawnTile in tilesToTry)
                    {
                        var resAction = new List<GameAction>();
                        if (moveAction != null) resAction.Add(moveAction);
                        resAction.Add(new GameAction
                        {
                            Type = ActionType.Resurrect, PawnId = pawn.Id,
                            TargetPawnId = deadPawn.Id, TargetPosition = spawnTile
                        });
                        options.Add(resAction);
                    }
                }
            }
            return options;
        }

        private static List<Position> GetResurrectSpawnTiles(GameState state, Position kingPos, string ownerId)
        {
            var tiles = new List<Position>();
            var offsets = new Position[]
            {
                new Position(0, 1), new Position(0, -1), new Position(1, 0), new Position(-1, 0)
            };
            // Only the four orthogonal neighbours are candidates, checked in +Y, -Y, +X, -X order.
            foreach (var off in offsets)
            {
                var candidate = kingPos + off;
                if (!state.IsValidPosition(candidate)) continue;
                // Tiles holding a pawn of the owner are skipped.
                if (state.GetPawnsAt(candidate).Any(p => p.PlayerId == ownerId)) continue;
                tiles.Add(candidate);
            }
            return tiles;
        }

        /// <summary>
        /// Adds the relocation tiles (or, for spells excluding the AoE center, the tiles
        /// around them) that are in cast range from casterPos.
        /// </summary>
        private static void AddRelocationTargets(List<Position> targets, Position casterPos, Spell spell, GameState state,
            List<Position> relocationTiles)
        {
            foreach (var tile in relocationTiles)
            {
                // Spells that exclude the AoE center aim at the four orthogonal neighbours of each
                // relocation tile; other spells aim at the tile itself.
                foreach (var cell in spell.ExcludeCenterFromAoE
                    ? new[] { new Position(tile.X + 1, tile.Y), new Position(tile.X - 1, tile.Y), new Position(tile.X, tile.Y + 1), new Position(tile.X, tile.Y - 1) }
                    : new[] { tile })
                {
                    // Duplicates are skipped; each added cell must be within MinRange..Range of
                    // the caster and walkable unless the spell may target non-walkable tiles.
                    if (targets.Contains(cell)) continue;
                    int d = casterPos.DistanceTo(cell);
                    if (d < spell.MinRange || d > spell.Range) continue;
                    if (!spell.CanTargetNonWalkable && !state.IsValidPosition(cell)) continue;
                    targets.Add(cell);
                }
            }
        }

        /// <summary>
        /// Tiles of ally-targetable allies in cast range, for beneficial (AllyTargetOnly) spells.
        /// </summary>
        private static List<Position> GetAllyTargets(Position casterPos, Spell spell, GameState state, Pawn caster)
        {
            var targets = new List<Position>();
            foreach (var p in state.Pawns)
            {
                // Only living, ally-targetable pawns of the caster's own player other than the
                // caster; no target cap is applied.
                if (!p.IsAlive || p.Id == caster.Id || p.PlayerId != caster.PlayerId || !p.IsAllyTargetable) continue;
                int d = casterPos.DistanceTo(p.Position);
                if (d < spell.MinRange || d > spell.Range) continue;
                // Distinct tiles only, so two allies cannot share one target entry.
                if (!targets.Contains(p.Position)) targets.Add(p.Position);
            }
            return targets;
        }

        /// <summary>
        /// If the candidate casts an allied-targeted spell on an ally that also moves,
        /// return a copy casting on the ally at its destination; otherwise the candidate unchanged.
        /// </summary>
        private static PlayerActions FollowAllyMoves(GameState state, PlayerActions candidate)
        {
            // Copy-on-write: the candidate is cloned on the first change, so unchanged candidates
            // come back as the same object.
            PlayerActions adjusted = null;
            for (int i = 0; i < candidate.Actions.Count; i++)
            {
                var a = candidate.Actions[i];
                if (a.Type != ActionType.CastSpell) continue;
                var caster = state.Pawns.FirstOrDefault(p => p.Id == a.PawnId);
                var spell = caster?.FindAvailableSpellById(a.SpellId);
                if (spell == null || !spell.AllyTargetOnly || spell.SelfTarget) continue;
                // The ally is identified by standing on the aimed tile now; a cast on an empty
                // tile or an enemy is left alone.
                var ally = state.Pawns.FirstOrDefault(p => p.IsAlive && p.Id != caster.Id && p.PlayerId == caster.PlayerId && p.Position == a.TargetPosition);
                if (ally == null) continue;
                var mv = candidate.Actions.FirstOrDefault(m => m.Type == ActionType.Move && m.PawnId == ally.Id);
                // No move, or a move ending on the aimed tile, needs no change. Example: a cast
                // aimed at an ally on (2,2) while that ally moves to (3,2) becomes a cast at
                // (3,2).
                if (mv == null || mv.TargetPosition == a.TargetPosition) continue;
                // The ally moves off the aimed tile: aim at its destination.
                if (adjusted == null) adjusted = ClonePlayerActions(candidate);
                // Index i is valid in the clone because the clone keeps the action order.
                adjusted.Actions[i].TargetPosition = mv.TargetPosition;
            }
            return adjusted ?? candidate;
        }

        /// <summary>
        /// Enumerates target tiles for one spell cast from casterPos, driven by the
        /// opponent's (planned) positions.
        /// </summary>
        private List<Position> GetSpellTargets(Position casterPos, Spell spell, GameState state, HashSet<Position> targetPositions, int maxTargets, Pawn casterPawn = null)
        {
            var targets = new List<Position>();

            // Self-targeted spells have exactly one target: the caster's tile after its optional
            // move.
            if (spell.SelfTarget)
            {
                targets.Add(casterPos);
                return targets;
            }

            // Summon: every valid free tile in range. With AllyCanVacate, tiles of movable
            // non-summon allies count as free.
            if (spell.Type == SpellType.Summon && !string.IsNullOrEmpty(spell.SummonPawnId))
            {
                // Tiles of living pawns are reserved, except, with AllyCanVacate, the caster's own
                // allies that are not the caster, not summons and not movement-blocked.
                var reserved = new HashSet<Position>(state.Pawns
                    .Where(p => p.IsAlive && (!AllyCanVacate || casterPawn == null || p.PlayerId != casterPawn.PlayerId
                        || p == casterPawn || p.IsSummon || p.IsMovementBlocked))
                    .Select(p => p.Position));
                var summonOffsets = new[]
                {
                    new Position(0, 1), new Position(0, -1),
                    new Position(1, 0), new Position(-1, 0)
                };
                // Scans the square around the caster and keeps valid, unreserved tiles within
                // MinRange..Range.
                for (int dx = -spell.Range; dx <= spell.Range; dx++)
                    for (int dy = -spell.Range; dy <= spell.Range; dy++)
                    {
                        var target = new Position(casterPos.X + dx, casterPos.Y + dy);
                        int dist = casterPos.DistanceTo(target);
                        if (dist < spell.MinRange || dist > spell.Range) continue;
                        if (!state.IsValidPosition(target)) continue;
                        if (reserved.Contains(target)) continue;
                        targets.Add(target);
                    }
                {
                    // Rank placements: nearest the targeted king (or nearest target tile),
                    // then most valid neighbour tiles, then nearest any target tile.
                    var targetKing = state.Pawns.FirstOrDefault(p => p.IsKing && p.IsAlive
                        && targetPositions.Contains(p.Position));
                    // The anchor is a living king standing on a target position; without one, the
                    // target position nearest the caster, or the caster's own tile when there are
                    // none.
                    Position kingPos = targetKing?.Position
                        ?? (targetPositions.Count > 0 ? targetPositions.OrderBy(t => t.DistanceTo(casterPos)).First() : casterPos);
                    // The ranking and trim run only when placements exceed maxTargets.
                    if (targets.Count > maxTargets)
                    {
                        // Counts the orthogonal neighbours that pass IsValidPosition, giving 0 to
                        // 4.
                        Func<Position, int> freeNeighbours = p => summonOffsets.Select(o => state.IsValidPosition(p + o) ? 1 : 0).Sum(); // freedom to step off
                        // Example: two tiles both 1 from the anchor king; the one with 4 valid
                        // neighbours ranks before one at the board edge with 3.
                        targets.Sort((a, b) =>
                        {
                            int kingCmp = a.DistanceTo(kingPos).CompareTo(b.DistanceTo(kingPos));
                            if (kingCmp != 0) return kingCmp;     // rank 1: nearest the King
                            int freeA = freeNeighbours(a), freeB = freeNeighbours(b);
                            if (freeA != freeB) return freeB.CompareTo(freeA);
                            int nearestA = targetPositions.Count > 0
                                ? targetPositions.Min(t => a.DistanceTo(t)) : 0;
                            int nearestB = targetPositions.Count > 0
                                ? targetPositions.Min(t => b.DistanceTo(t)) : 0;
                            return nearestA.CompareTo(nearestB);
                        });
                        targets = targets.Take(maxTargets).ToList();
                    }
                    // Summon directly onto enemies in range that the summon beats in a duel.
                    if (SummonOntoEnemy && casterPawn != null)
                        foreach (var ep in state.Pawns)
                        {
                            // Living pawns of an enemy player only.
                            if (!ep.IsAlive || ep.PlayerId == casterPawn.PlayerId
                                || !state.AreEnemies(ep.PlayerId, casterPawn.PlayerId)) continue;
                            int dist2 = casterPos.DistanceTo(ep.Position);
                            if (dist2 < spell.MinRange || dist2 > spell.Range) continue;
                            // Appended after the trim, so these can push the list past maxTargets.
                            if (!SummonWinsDuel(spell, ep)) continue; // only duel-winners spawn ONTO them
                            if (!targets.Contains(ep.Position)) targets.Add(ep.Position);
                        }
                }
                return targets;
            }

            // Starts with every anchor tile; the additions below only widen the candidate set
            // before the range filter.
            var expanded = new HashSet<Position>(targetPositions);

            // Area spells also aim at the tiles next to each target.
            if (spell.ExcludeCenterFromAoE || spell.AreaWidth > 1 || spell.AreaHeight > 1)
            {
                // Area and center-excluding spells also aim at each anchor's four orthogonal
                // neighbours.
                foreach (var tp in targetPositions)
                {
                    expanded.Add(new Position(tp.X + 1, tp.Y));
                    expanded.Add(new Position(tp.X - 1, tp.Y));
                    expanded.Add(new Position(tp.X, tp.Y + 1));
                    expanded.Add(new Position(tp.X, tp.Y - 1));
                }
            }

            // Line / Cone spells also aim along the four axes from the caster.
            if (spell.Shape == SpellShape.Line || spell.Shape == SpellShape.Cone)
            {
                // Example: MinRange 1 and Range 3 add 12 tiles, three per axis direction.
                for (int i = spell.MinRange; i <= spell.Range; i++)
                {
                    expanded.Add(new Position(casterPos.X + i, casterPos.Y));
                    expanded.Add(new Position(casterPos.X - i, casterPos.Y));
                    expanded.Add(new Position(casterPos.X, casterPos.Y + i));
                    expanded.Add(new Position(casterPos.X, casterPos.Y - i));
                }
            }

            // Keeps tiles within MinRange..Range that are walkable unless the spell may target
            // non-walkable tiles.
            foreach (var tp in expanded)
            {
                int dist = casterPos.DistanceTo(tp);
                if (dist >= spell.MinRange && dist <= spell.Range &&
                    (spell.CanTargetNonWalkable || state.IsValidPosition(tp)))
                    targets.Add(tp);
            }

            // Fallback: if still no targets, add best approach position
            if (targets.Count == 0 && targetPositions.Count > 0)
            {
                // Only Slam, Control and Displacement spells get this fallback: the in-range tile
                // closest to the anchor nearest the caster, so an out-of-reach cast still lands as
                // close as it can.
                if (spell.Type == SpellType.Slam || spell.Type == SpellType.Control || spell.Type == SpellType.Displacement)
                {
                    var nearest = targetPositions.OrderBy(t => t.DistanceTo(casterPos)).First();
                    Position? bestPos = null;
                    int bestDist = int.MaxValue;
                    for (int dx = -spell.Range; dx <= spell.Range; dx++)
                        for (int dy = -spell.Range; dy <= spell.Range; dy++)
                        {
                            var cp = new Position(casterPos.X + dx, casterPos.Y + dy);
                            var cd = casterPos.DistanceTo(cp);
                            if (cd < spell.MinRange || cd > spell.Range) continue;
                            if (!spell.CanTargetNonWalkable && !state.IsValidPosition(cp)) continue;
                            var dd = cp.DistanceTo(nearest);
                            if (dd < bestDist)
                            {
                                bestDist = dd;
                                bestPos = cp;
                            }
                        }
                    if (bestPos.HasValue)
                        targets.Add(bestPos.Value);
                }
            }

            // Sort by distance to caster (prefer closer targets for efficiency)
            if (targets.Count > maxTargets)
            {
                // When over the cap, the tiles nearest the caster are kept.
                targets.Sort((a, b) => casterPos.DistanceTo(a).CompareTo(casterPos.DistanceTo(b)));
                targets = targets.Take(maxTargets).ToList();
            }

            return targets;
        }

        // ===== Scoring =====

        private static float MarkedPawnPenalty(Pawn pawn)
        {
            // Example: a Gold pawn costs 50 + 300 - 5 = 345, Silver 195, any other level 45.
            float skill = pawn.Level == EvolutionLevel.Gold ? 300f : pawn.Level == EvolutionLevel.Silver ? 150f : 0f;
            return 50f + skill - 5f;
        }

        /// <summary>
        /// A PredatorMark counts as lethal while its source pawn is alive and the
        /// marked pawn isn't invulnerable.
        /// </summary>
        private static bool IsPredatorMarkLethal(StatusEffect mark, GameState state, Pawn marked)
        {
            // An invulnerable marked pawn is never counted, whatever the source.
            if (marked.HasEffect(StatusEffectType.Invulnerability)) return false;
            var source = state.Pawns.FirstOrDefault(p => p.Id == mark.SourcePawnId);
            // A source missing from the state also makes the mark non-lethal.
            return source != null && source.IsAlive;
        }

        /// <summary>
        /// Higher is better for the AI. Terms are summed in the order below; killScore is added
        /// only when the AI king survives, and pawns and effects are compared against
        /// originalState, with killBaseline used for kills.
        /// </summary>
        private float ScoreResult(TurnResult result, GameState originalState, string aiPlayerId,
            GameState killBaseline = null)
        {
            var newState = result.NewState;

            // Kills are measured against the state before the turn, so pawns that were
            // already dead don't count again.
            killBaseline = killBaseline ?? originalState;
            float score = 0f;
            // Kill rewards, only counted while the AI king survives.
            float killScore = 0f;
            var aiKing = newState.GetKing(aiPlayerId);
            // Example: an AI king at 3 health adds 300.
            if (aiKing != null && aiKing.IsAlive)
                score += aiKing.Health * 100f;

            // Per-config win-condition scoring.
            foreach (var rule in _config.winConditions)
            {
                switch (rule.Condition)
                {
                    case PuzzleWinConditionType.KillEnemyKing:
                        {
                            // The 5000 is for the AI king being alive, not for a kill.
                            if (aiKing != null && aiKing.IsAlive) score += 5000f;

                            bool kingAlive = newState.GetKing("player1")?.IsAlive ?? false;
                            int playerAlive = 0;

                            // Counts the player's living non-king pawns and rewards each one dead
                            // now but alive in killBaseline.
                            foreach (var opp in newState.Pawns)
                            {
                                if (opp.PlayerId != "player1" || opp.IsKing) continue;
                                if (opp.IsAlive) playerAlive++;
                                else
                                {
                                    var baselinePawn = killBaseline.Pawns.FirstOrDefault(o => o.Id == opp.Id);
                                    // Example: a pawn whose Level converts to 2 is worth 750 + 300
                                    // = 1050, or 800 while the player king lives.
                                    if (baselinePawn != null && baselinePawn.IsAlive)
                                    {
                                        // Higher-level pieces are worth more.
                                        float killValue = 750f + (int)baselinePawn.Level * 150f;
                                        if (kingAlive) killValue -= 250f;
                                        killScore += killValue;
                                    }
                                }
                            }

                            // Also triggers when the player never had non-king pawns, since only
                            // living ones are counted.
                            if (playerAlive == 0) killScore += 3000f;
                            break;
                        }
                    case PuzzleWinConditionType.DontLoseAnyPawn:
                        // New losses are player pawns dead now minus those already dead in
                        // killBaseline; each is worth 3000 to the AI. Example: 1 dead before and 3
                        // now give 6000.
                        int playerLost = newState.Pawns.Count(p => p.PlayerId == "player1" && !p.IsAlive);
                        int initialLost = killBaseline.Pawns.Count(p => p.PlayerId == "player1" && !p.IsAlive);
                        int newLost = playerLost - initialLost;
                        killScore += newLost * 3000f;
                        break;
                    case PuzzleWinConditionType.SurviveNTurns:
                        {
                            var player1King = newState.GetKing("player1");
                            if (player1King != null && !player1King.IsAlive) score += 5000f;
                            // Prefer fewer player pawns alive at the end of the line.
                            int player1Alive = newState.Pawns.Count(p => p.PlayerId == "player1" && p.IsAlive);
                            // Example: 4 living player pawns, king included, subtract 2000.
                            score -= player1Alive * 500f;
                            break;
                        }
                    case PuzzleWinConditionType.KillAllEnemyChampions:
                        {
                            // The champions counted here are the AI's non-king pawns: +2000 per
                            // living one and -1500 per dead one. Example: 3 champions with 1 dead
                            // give 4000 - 1500 = 2500.
                            int aiChamps = newState.Pawns.Count(p => p.PlayerId == aiPlayerId && !p.IsKing && p.IsAlive);
                            int aiChampsTotal = newState.Pawns.Count(p => p.PlayerId == aiPlayerId && !p.IsKing);
                            score += aiChamps * 2000f;
                            int lostChamps = aiChampsTotal - aiChamps;
                            score -= lostChamps * 1500f;
                            break;
                        }
                    case PuzzleWinConditionType.CollectNOrbs:
                        {
                            var p1 = newState.GetPlayer("player1");
                            // A missing player record counts as 0 orbs.
                            int orbsCollected = p1?.TotalOrbsCollected ?? 0;
                            // Each orb collected by the player reduces AI score
                            score -= orbsCollected * 1000f;
                            // AI pawns standing on energy deny it to the player
                            foreach (var aiP in newState.Pawns)
                            {
                                if (aiP.PlayerId != aiPlayerId || !aiP.IsAlive) continue;
                                // An AI pawn on an energy pickup or an Energy map tile adds 800.
                                if (newState.EnergyPickups.Exists(e => e.Position == aiP.Position) ||
                                    (newState.Map != null && newState.Map.GetTile(aiP.Position) == TileType.Energy))
                                    score += 800f;
                            }
                            // Also penalize the player staying alive (more chances to collect orbs)
                            int player1Alive = newState.Pawns.Count(p => p.PlayerId == "player1" && p.IsAlive);
                            // Example: 3 living player pawns cost 900.
                            score -= player1Alive * ActionActivityBonus;
                            break;
                        }
                }
            }

            int playerDead = newState.Pawns.Count(p => p.PlayerId == "player1" && !p.IsAlive);
            // Every dead player pawn adds 200 to killScore, including ones dead before the turn.
            killScore += playerDead * 200f;
            int aiAlive = newState.Pawns.Count(p => p.PlayerId == aiPlayerId && p.IsAlive);
            score += aiAlive * 50f;

            var playerKing = newState.GetKing("player1");
            // Bonuses stack: a dead player king with a living AI king adds 8000 + 7000 = 15000;
            // with a dead AI king, 8000 + 15000 before the -10000 loss penalty.
            if (playerKing != null && !playerKing.IsAlive)
                score += 8000f;
            if (playerKing != null && !playerKing.IsAlive
                && aiKing != null && aiKing.IsAlive)
                score += 7000f;
            if (playerKing != null && !playerKing.IsAlive
                && (aiKing == null || !aiKing.IsAlive))
                score += 15000f;

            // Own king dead = AI loss; the later it dies in the turn, the better.
            if (aiKing == null || !aiKing.IsAlive)
            {
                // The -10000 replaces killScore; an AI king present but dead also adds the Order
                // of the first event that killed it, so a later death scores slightly better.
                score -= 10000f;
                if (aiKing != null)
                {
                    int kingDeathOrder = 0;
                    // Scans events in order: the first DeathEvent for the king or DuelEvent it
                    // lost decides; none found leaves 0.
                    foreach (var evt in result.Events)
                    {
                        if (evt is DeathEvent death && death.PawnId == aiKing.Id) { kingDeathOrder = death.Order; break; }
                        if (evt is DuelEvent duel)
                        {
                            bool aiDeadInDuel;
                            // With participant data the king's Died flag decides; otherwise it
                            // counts as dead in any two-pawn duel it took part in and did not win.
                            if (duel.Participants != null)
                                aiDeadInDuel = duel.Participants.Exists(dp => dp.PawnId == aiKing.Id && dp.Died);
                            else
                                aiDeadInDuel = (duel.Pawn1Id == aiKing.Id || duel.Pawn2Id == aiKing.Id)
                                    && duel.WinnerId != aiKing.Id;
                            if (aiDeadInDuel) { kingDeathOrder = duel.Order; break; }
                        }
                    }
                    score += kingDeathOrder;
                }
            }
            else
            {
                score += killScore;
            }

            var playerPawns = newState.GetPlayerPawns("player1").ToList();
            var aiPawns = newState.GetPlayerPawns(aiPlayerId).ToList();
            // Levels are counted as they stand, not as changes, so pawns already evolved before
            // the turn also score.
            foreach (var evolved in aiPawns)
            {
                if (evolved.Level == EvolutionLevel.Silver) score += 150f;
                else if (evolved.Level == EvolutionLevel.Gold) score += ActionActivityBonus;
            }

            // Status effects newly applied to player pawns.
            foreach (var pp in playerPawns)
            {
                // An effect counts only when the pawn had no effect of the same type in
                // originalState, so refreshed effects earn nothing; pawns absent from
                // originalState are skipped.
                var before = originalState.Pawns.FirstOrDefault(o => o.Id == pp.Id);
                if (before == null) continue;
                foreach (var eff in pp.StatusEffects)
                {
                    if (before.StatusEffects.Any(e => e.Type == eff.Type)) continue;
                    switch (eff.Type)
                    {
                        case StatusEffectType.Silence:
                            score += 400f;
                            break;
                        case StatusEffectType.Paralysis:
                        case StatusEffectType.Freeze:
                        case StatusEffectType.Immobile:
                        case StatusEffectType.Stun:
                            score += ImmobilizeValue(pp);
                            break;
                        case StatusEffectType.PredatorMark:
                            // A lethal mark on the player king adds 2500, on another pawn 450.
                            if (IsPredatorMarkLethal(eff, newState, pp))
                                score += pp.IsKing ? 2500f : 450f;
                            break;
                    }
                }
            }

            // Status effects newly applied to AI pawns.
            foreach (var aiPawn in aiPawns)
            {
                // Same newly-applied rule as for player pawns, from the AI's side.
                var before = originalState.Pawns.FirstOrDefault(o => o.Id == aiPawn.Id);
                if (before == null) continue;
                foreach (var eff in aiPawn.StatusEffects)
                {
                    if (before.StatusEffects.Any(e => e.Type == eff.Type)) continue;
                    switch (eff.Type)
                    {
                        case StatusEffectType.Invulnerability:
                        case StatusEffectType.WinAllDuels:
                            score += 600f;
                            break;
                        case StatusEffectType.Shield:
                            score += ActionActivityBonus;
                            break;
                        case StatusEffectType.Paralysis:
                        case StatusEffectType.Freeze:
                        case StatusEffectType.Immobile:
                        case StatusEffectType.Stun:
                            // Pinning a non-king AI pawn costs 40; pinning the AI king costs 1200,
                            // or 2400 with PinnedKingInReachDoubled when an enemy can reach it
                            // next turn.
                            if (!aiPawn.IsKing)
                                score -= 40f;
                            else
                                score += PinnedKingInReachDoubled && KingInEnemyReachNextTurn(newState, aiPawn) ? -2400f : -1200f;
                            break;
                        case StatusEffectType.Silence:
                            score += aiPawn.IsKing ? -900f : -30f;
                            break;
                        case StatusEffectType.PredatorMark:
                            if (IsPredatorMarkLethal(eff, newState, aiPawn))
                                score += aiPawn.IsKing ? -2500f : -MarkedPawnPenalty(aiPawn);
                            break;
                    }
                }
            }

            // Pending delayed AI spells: value the enemies they will hit and closeness to the player king.
            foreach (var pending in newState.PendingDelayedSpells)
            {
                var caster = newState.Pawns.FirstOrDefault(p => p.Id == pending.CasterId);
                // Only the AI's pending spells whose caster is still in the state are valued.
                if (caster == null || caster.PlayerId != aiPlayerId) continue;
                var spell = caster.Spells.FirstOrDefault(s => s.Id == pending.SpellId);
                if (spell == null) continue;
                var impactPos = spell.ResolvesAtCasterPosition ? caster.Position : pending.TargetPosition;
                // Uses the caster position recorded with the pending spell, while the impact point
                // follows the caster's current tile for spells that resolve there.
                var tiles = SpellExecutor.GetAffectedTiles(spell, pending.CasterPosition, impactPos);
                foreach (var tile in tiles)
                {
                    foreach (var victim in newState.GetPawnsAt(tile))
                    {
                        if (!newState.AreEnemies(victim.PlayerId, aiPlayerId)) continue;
                        // A hit is certain only if it fires within a turn and the victim can
                        // neither move nor dash; otherwise, with DelayedSpellDodge on, it counts a
                        // quarter. Example: a dodgeable king hit adds 800 * 0.25 = 200.
                        bool certain = pending.TurnsRemaining <= 1 && victim.IsMovementBlocked && !victim.HasEscapeDash;
                        float value = victim.IsKing ? 800f : 200f;
                        score += certain || !DelayedSpellDodge ? value : value * DodgeableDelayedHitFactor;
                    }
                }
                if (playerKing != null && playerKing.IsAlive)
                {
                    int minDist = int.MaxValue;
                    foreach (var tile in tiles)
                    {
                        int d = tile.DistanceTo(playerKing.Position);
                        if (d < minDist) minDist = d;
                    }
                    // Example: the nearest hit tile 1 from the living player king adds (4 - 1) *
                    // 150 = 450; distance 0 adds nothing here, as the victim loop already valued a
                    // king on the tile.
                    if (minDist > 0 && minDist <= 3)
                        score += (4 - minDist) * 150f;
                }
            }

            // AI aura summons that moved next to enemies.
            foreach (var evt in result.Events)
            {
                if (!(evt is MoveEvent move)) continue;
                var movedPawn = originalState.Pawns.FirstOrDefault(p => p.Id == move.PawnId);
                if (movedPawn == null || !movedPawn.IsSummon || movedPawn.PlayerId != aiPlayerId) continue;
                var summonOwner = originalState.Pawns.FirstOrDefault(p => p.Id == movedPawn.SummonOwnerPawnId);
                if (summonOwner == null) continue;
                // The summon key is the id with the "playerId_" prefix removed, matched against
                // the owner's SummonPawnId values; summons with no aura are skipped.
                var summonKey = movedPawn.Id.Substring(movedPawn.PlayerId.Length + 1);
                var aura = SummonAuraType.None;
                foreach (var ownerSpell in summonOwner.Spells)
                {
                    if (ownerSpell.SummonPawnId == summonKey)
                    {
                        aura = ownerSpell.SummonAuraType;
                        break;
                    }
                }
                if (aura == SummonAuraType.None) continue;
                var ownerNow = newState.Pawns.FirstOrDefault(p => p.Id == summonOwner.Id);
                // A summon whose owner is no longer alive counts 40 percent.
                float ownerFactor = ownerNow != null && ownerNow.IsAlive ? 1f : 0.4f;
                foreach (var enemy in originalState.Pawns)
                {
                    if (!enemy.IsAlive || originalState.AreAllies(enemy.PlayerId, aiPlayerId)) continue;
                    // Adjacency is Chebyshev distance 1 to enemies' pre-turn positions. Example: a
                    // Kill-aura summon next to the king with its owner alive adds 2000, or 800
                    // with the owner dead.
                    int cheb = Math.Max(Math.Abs(move.To.X - enemy.Position.X), Math.Abs(move.To.Y - enemy.Position.Y));
                    if (cheb != 1) continue;
                    if (aura == SummonAuraType.Kill)
                        score += (enemy.IsKing ? 2000f : 600f) * ownerFactor;
                    else if (aura == SummonAuraType.Paralyze)
                        score += (enemy.IsKing ? 800f : ActionActivityBonus) * ownerFactor;
                }
            }

            // AI summons placed or moved near the player king.
            if (playerKing != null && playerKing.IsAlive)
            {
                // Keyed by summon id: for casts, the id SpellExecutor.NextSummonId gives from
                // originalState; for moves, the moved pawn's id. A later event for the same id
                // overwrites the earlier landing.
                var summonLandings = new Dictionary<string, Position>();
                foreach (var evt in result.Events)
                {
                    if (evt is SpellCastEvent cast)
                    {
                        var summonCaster = originalState.Pawns.FirstOrDefault(p => p.Id == cast.CasterId);
                        if (summonCaster != null && summonCaster.PlayerId == aiPlayerId)
                        {
                            var summonSpell = summonCaster.FindAvailableSpellById(cast.SpellId);
                            if (summonSpell != null && summonSpell.Type == SpellType.Summon && !string.IsNullOrEmpty(summonSpell.SummonPawnId))
                                summonLandings[SpellExecutor.NextSummonId(originalState, summonCaster, summonSpell)] = cast.TargetPosition;
                        }
                    }
                    if (evt is MoveEvent move)
                    {
                        var moved = newState.Pawns.FirstOrDefault(p => p.Id == move.PawnId);
                        if (moved != null && moved.IsSummon && moved.PlayerId == aiPlayerId)
                            summonLandings[move.PawnId] = move.To;
                    }
                }
                foreach (var kvp in summonLandings)
                {
                    int dist = kvp.Value.DistanceTo(playerKing.Position);
                    if (dist > 4) continue;
                    // Example: a summon landing 2 from the player king adds (5 - 2) * 50 = 150,
                    // and another 150 if the owner's charge mobility (4 when unset) covers that
                    // distance.
                    score += (5 - dist) * 50f;
                    var summonPawn = newState.Pawns.FirstOrDefault(p => p.Id == kvp.Key)
                        ?? originalState.Pawns.FirstOrDefault(p => p.Id == kvp.Key);
                    if (summonPawn == null) continue;
                    var owner = originalState.Pawns.FirstOrDefault(p => p.Id == summonPawn.SummonOwnerPawnId);
                    var chargeSpell = owner?.Spells.FirstOrDefault(s => s.IsSummonCharge);
                    if (chargeSpell != null)
                    {
                        int chargeMobility = chargeSpell.SummonChargeMobility > 0 ? chargeSpell.SummonChargeMobility : 4;
                        if (dist <= chargeMobility) score += 150f;
                    }
                }
            }

            // AI pawns that can reach the player king next turn.
            if (playerKing != null && playerKing.IsAlive)
            {
                foreach (var ap in aiPawns)
                {
                    if (!ap.IsAlive || ap.IsKing) continue;
                    int dist = ap.Position.DistanceTo(playerKing.Position);
                    int mob = ap.EffectiveMobility;
                    // Example: a non-king AI pawn with mobility 4 standing 2 from the player king
                    // adds 80 + 2 * 20 = 120.
                    if (mob > 0 && dist <= mob)
                        score += 80f + (mob - dist) * KingEscapeTileValue;
                }
            }

            // Closeness of AI non-king pawns to player pawns.
            foreach (var ap in aiPawns)
            {
                if (ap.IsKing) continue;
                foreach (var pp in playerPawns)
                {
                    int dist = ap.Position.DistanceTo(pp.Position);
                    // Per AI non-king and player pawn pair: distance 0 adds 30, 1 adds 20, 2 adds
                    // 10.
                    if (dist <= 2) score += (3 - dist) * 10f;
                }
            }

            // AI king sharing a tile with a stronger enemy after this turn's moves.
            if (aiKing != null && aiKing.IsAlive)
            {
                // Positions start from originalState's living pawns and are updated by MoveEvents,
                // giving end-of-move tiles for the duel check.
                var positions = new Dictionary<string, Position>();
                foreach (var op in originalState.Pawns)
                    if (op.IsAlive) positions[op.Id] = op.Position;
                foreach (var evt in result.Events)
                    if (evt is MoveEvent move) positions[move.PawnId] = move.To;
                // The AI king is at risk when a non-king pawn of another player shares its tile
                // with a raw DuelScore at least the king's.
                bool atRisk = IsKingAtDuelRisk(aiKing, positions, originalState, aiPlayerId);
                if (!atRisk)
                {
                    // If the final tiles show no risk, dashing casters are set to the
                    // CasterPosition recorded on their cast event and the check runs again; a hit
                    // in either check costs 50.
                    foreach (var evt in result.Events)
                        if (evt is SpellCastEvent cast && cast.DashFromPosition.HasValue)
                            positions[cast.CasterId] = cast.CasterPosition;
                    atRisk = IsKingAtDuelRisk(aiKing, positions, originalState, aiPlayerId);
                }
                if (atRisk) score -= 50f;
            }

            // Stronger player pawns that can reach the AI king.
            if (aiKing != null && aiKing.IsAlive)
            {
                foreach (var pp in playerPawns)
                {
                    // Only player pawns with raw DuelScore at least the AI king's count.
                    if (!pp.IsAlive || pp.DuelScore < aiKing.DuelScore) continue;
                    int mob = pp.EffectiveMobility;
                    int dist = pp.Position.DistanceTo(aiKing.Position);
                    // Example: mobility 3 and distance 1 subtract 15 + 2 * 2 = 19; the second part
                    // is capped at 10.
                    if (mob > 0 && dist <= mob)
                        score -= 15f + Math.Min(5, mob - dist) * 2f;
                }
            }

            // Adds 0 to 232 from KingRoomScore for a living AI king.
            if (KingRoomTerm && aiKing != null && aiKing.IsAlive)
                score += KingRoomScore(newState, aiKing, aiPlayerId);

            // Enemy pull spells with the AI king in their line.
            if (aiKing != null && aiKing.IsAlive)
            {
                foreach (var enemy in newState.Pawns)
                {
                    if (!enemy.IsAlive || newState.AreAllies(enemy.PlayerId, aiPlayerId)) continue;
                    foreach (var pull in enemy.AvailableSpells)
                    {
                        if (pull.IsPassive || pull.Type != SpellType.Displacement || pull.DisplacementMode != DisplacementMode.Pull) continue;
                        int reach;
                        // Reach is AreaHeight for line pulls, AreaWidth for cross pulls, else
                        // Range; non-positive reach is skipped.
                        if (pull.Shape == SpellShape.Line && pull.AreaHeight > 0) reach = pull.AreaHeight;
                        else if (pull.Shape == SpellShape.Cross && pull.AreaWidth > 0) reach = pull.AreaWidth;
                        else reach = pull.Range;
                        if (reach <= 0) continue;
                        int[] dxs = { 1, -1, 0, 0 };
                        int[] dys = { 0, 0, 1, -1 };
                        for (int dir = 0; dir < 4; dir++)
                        {
                            // Walks outward along each axis, passing empty tiles and the puller's
                            // allies; the first other pawn stops the ray, and only if it is the AI
                            // king is a penalty applied.
                            for (int step = 1; step <= reach; step++)
                            {
                                var tile = new Position(enemy.Position.X + dxs[dir] * step, enemy.Position.Y + dys[dir] * step);
                                if (!newState.IsInBounds(tile)) break;
                                var occupant = newState.GetPawnAt(tile);
                                if (occupant == null || !occupant.IsAlive || newState.AreAllies(occupant.PlayerId, enemy.PlayerId)) continue;
                                if (occupant.Id != aiKing.Id) break;
                                // A null landing counts as the king's own tile, which skips the
                                // duel check.
                                var landing = SpellExecutor.FindPullLandingPosition(newState, enemy, aiKing, new Position(dxs[dir], dys[dir])) ?? aiKing.Position;
                                // Each pull able to reach the king costs 100; landing on a tile
                                // held by a non-allied pawn with DuelScore at least the king's
                                // costs another 1500.
                                score -= 100f;
                                if (landing != aiKing.Position && PullLandsInLostDuel(landing, newState, aiPlayerId, aiKing))
                                    score -= 1500f;
                                break;
                            }
                        }
                    }
                }
            }

            // Damaging/control AI casts: penalize distance between the hit tiles and the nearest enemy.
            foreach (var evt in result.Events)
            {
                if (!(evt is SpellCastEvent cast)) continue;
                var caster = originalState.Pawns.FirstOrDefault(p => p.Id == cast.CasterId);
                if (caster == null || caster.PlayerId != aiPlayerId) continue;
                var spell = caster.FindAvailableSpellById(cast.SpellId);
                if (spell == null) continue;
                // Only Slam, Control and Displacement casts by AI pawns are measured; the event's
                // own tiles are used when present.
                if (spell.Type != SpellType.Slam && spell.Type != SpellType.Control && spell.Type != SpellType.Displacement) continue;
                var tiles = cast.AffectedTiles != null && cast.AffectedTiles.Count > 0
                    ? cast.AffectedTiles : SpellExecutor.GetAffectedTiles(spell, cast.CasterPosition, cast.TargetPosition);
                if (tiles == null || tiles.Count == 0) continue;
                int minDist = int.MaxValue;
                foreach (var tile in tiles)
                {
                    foreach (var enemy in originalState.Pawns)
                    {
                        if (!enemy.IsAlive || originalState.AreAllies(enemy.PlayerId, aiPlayerId)) continue;
                        int d = tile.DistanceTo(enemy.Position);
                        if (d < minDist) minDist = d;
                    }
                }
                // Subtracts the smallest distance from any hit tile to any living enemy's pre-turn
                // tile, a small push toward casts that land near enemies. Example: the nearest
                // enemy 3 from the hit area subtracts 3.
                if (minDist != int.MaxValue) score -= minDist;
            }

            return score;
        }

        private static float KingRoomScore(GameState state, Pawn king, string aiPlayerId)
        {
            // Uses the larger of base and effective mobility, so a king with reduced effective
            // mobility still earns room from its base value.
            int mobility = Math.Max(king.Mobility, king.EffectiveMobility);
            int reachable = mobility > 0 ? PathFinder.GetReachableTiles(state, king.Position, mobility).Count() : 0;
            int nearestEnemy = int.MaxValue;
            foreach (var p in state.Pawns)
            {
                if (!p.IsAlive || state.AreAllies(p.PlayerId, aiPlayerId)) continue;
                int d = king.Position.DistanceTo(p.Position);
                if (d < nearestEnemy) nearestEnemy = d;
            }
            // Example: 5 reachable tiles and the nearest enemy 10 away give 5 * 20 + 6 * 12 = 172.
            float value = Math.Min(reachable, KingEscapeTileCap) * KingEscapeTileValue;
            // With no enemy pawn alive only the escape term counts.
            if (nearestEnemy != int.MaxValue)
                value += Math.Min(nearestEnemy, KingEnemyDistanceCap) * KingEnemyDistanceValue;
            return value;
        }

        private static bool IsKingAtDuelRisk(Pawn aiKing, Dictionary<string, Position> positions, GameState originalState, string aiPlayerId)
        {
            // A king without a position entry uses its pawn position.
            var kingPos = positions.ContainsKey(aiKing.Id) ? positions[aiKing.Id] : aiKing.Position;
            foreach (var p in originalState.Pawns)
            {
                // Any other player's living non-king pawn counts, using raw DuelScore on both
                // sides.
                if (p.PlayerId == aiPlayerId || !p.IsAlive || p.IsKing) continue;
                var pos = positions.ContainsKey(p.Id) ? positions[p.Id] : p.Position;
                if (kingPos == pos && p.DuelScore >= aiKing.DuelScore) return true;
            }
            return false;
        }

        private static bool PullLandsInLostDuel(Position pulledPos, GameState state, string aiPlayerId, Pawn aiKing)
        {
            foreach (var p in state.Pawns)
            {
                // Any non-allied living pawn on the landing tile with DuelScore at least the
                // king's.
                if (p.IsAlive && !state.AreAllies(p.PlayerId, aiPlayerId) && p.Position == pulledPos && p.DuelScore >= aiKing.DuelScore)
                    return true;
            }
            return false;
        }

        // Deterministic tie-break between equally scored action sets.
        private static int CompareActionsSignature(PlayerActions a, PlayerActions b)
        {
            // Fewer actions sort first; then a per-index comparison of type, pawn id, spell id,
            // target pawn id and target X, Y, with null strings as empty. In the score sorts this
            // places shorter sets ahead among equal scores.
            int countCmp = a.Actions.Count.CompareTo(b.Actions.Count);
            if (countCmp != 0) return countCmp;
            for (int i = 0; i < a.Actions.Count; i++)
            {
                var x = a.Actions[i];
                var y = b.Actions[i];
                int typeCmp = ((int)x.Type).CompareTo((int)y.Type);
                if (typeCmp != 0) return typeCmp;
                int pawnCmp = string.CompareOrdinal(x.PawnId ?? "", y.PawnId ?? "");
                if (pawnCmp != 0) return pawnCmp;
                int spellCmp = string.CompareOrdinal(x.SpellId ?? "", y.SpellId ?? "");
                if (spellCmp != 0) return spellCmp;
                int targetPawnCmp = string.CompareOrdinal(x.TargetPawnId ?? "", y.TargetPawnId ?? "");
                if (targetPawnCmp != 0) return targetPawnCmp;
                int xCmp = x.TargetPosition.X.CompareTo(y.TargetPosition.X);
                if (xCmp != 0) return xCmp;
                int yCmp = x.TargetPosition.Y.CompareTo(y.TargetPosition.Y);
                if (yCmp != 0) return yCmp;
            }
            return 0;
        }

        /// <summary>
        /// Mixed-radix increment, last digit fastest. Example with counts [2,3]: [0,0], [0,1],
        /// [0,2], [1,0], [1,1], [1,2], then false with indices reset to [0,0]. An empty array
        /// returns false at once, after its single empty candidate.
        /// </summary>
        private static bool IncrementIndices(int[] indices, int[] counts)
        {
            for (int i = indices.Length - 1; i >= 0; i--)
            {
                indices[i]++;
                if (indices[i] < counts[i]) return true;
                indices[i] = 0;
            }
            return false;
        }

        private static PlayerActions ClonePlayerActions(PlayerActions src)
        {
            // Copies the five action fields into new GameAction objects, so edits to the clone, as
            // in FollowAllyMoves, leave the source actions unchanged.
            var clone = new PlayerActions { PlayerId = src.PlayerId };
            foreach (var a in src.Actions)
            {
                clone.Actions.Add(new GameAction
                {
                    Type = a.Type,
                    PawnId = a.PawnId,
                    TargetPosition = a.TargetPosition,
                    SpellId = a.SpellId,
                    TargetPawnId = a.TargetPawnId
                });
            }
            return clone;
        }

        // True when two of the player's pawns would end on the same tile.
        private static bool HasAlliedCollisions(GameState state, string playerId, PlayerActions candidate)
        {
            // Starts from every living pawn of the player at its current tile, so a mover landing
            // on a staying ally also collides.
            var finalPositions = new Dictionary<string, Position>();
            foreach (var p in state.Pawns)
                if (p.PlayerId == playerId && p.IsAlive) finalPositions[p.Id] = p.Position;
            foreach (var a in candidate.Actions)
                if (a.Type == ActionType.Move) finalPositions[a.PawnId] = a.TargetPosition;
            foreach (var action in candidate.Actions)
            {
                if (action.Type != ActionType.CastSpell) continue;
                var caster = state.Pawns.FirstOrDefault(p => p.Id == action.PawnId);
                if (caster == null) continue;
                var spell = caster.FindAvailableSpellById(action.SpellId);
                // A caster-moving cast overrides any Move destination for that pawn.
                if (spell != null && spell.CasterMovesToTarget)
                    finalPositions[action.PawnId] = action.TargetPosition;
            }
            var seen = new HashSet<Position>();
            // Example: two pawns moving to (4,4), or one moving onto a staying ally's tile, return
            // true.
            foreach (var kv in finalPositions)
                if (!seen.Add(kv.Value)) return true;
            return false;
        }

        // Can the moves be queued: no mover lands on a staying own pawn, and chains of
        // movers onto each other's origins can be resolved.
        private static bool IsQueueable(GameState state, string playerId, PlayerActions candidate)
        {
            var destinations = new Dictionary<string, Position>();
            foreach (var a in candidate.Actions)
                if (a.Type == ActionType.Move) destinations[a.PawnId] = a.TargetPosition;
            foreach (var a in candidate.Actions)
            {
                if (a.Type != ActionType.CastSpell) continue;
                var spell = state.Pawns.FirstOrDefault(p => p.Id == a.PawnId)?.FindAvailableSpellById(a.SpellId);
                if (spell != null && spell.CasterMovesToTarget)
                    destinations[a.PawnId] = a.TargetPosition;
            }
            // Without moves or dashes there is nothing to order.
            if (destinations.Count == 0) return true;

            // Pawns that move or are created/moved by this turn's spells don't block.
            var movers = new HashSet<string>(destinations.Keys);
            // Summons owned by a summon-charge caster and the summon a spell creates are treated
            // as movers, so their tiles do not block.
            foreach (var a in candidate.Actions)
            {
                if (a.Type != ActionType.CastSpell) continue;
                var spell = state.Pawns.FirstOrDefault(p => p.Id == a.PawnId)?.FindAvailableSpellById(a.SpellId);
                if (spell == null) continue;
                if (spell.IsSummonCharge)
                {
                    foreach (var s in state.Pawns)
                        if (s.IsAlive && s.IsSummon && s.SummonOwnerPawnId == a.PawnId) movers.Add(s.Id);
                }
                if (spell.Type == SpellType.Summon && !string.IsNullOrEmpty(spell.SummonPawnId))
                    movers.Add(playerId + "_" + spell.SummonPawnId);
            }

            var origins = new Dictionary<string, Position>();
            var blocked = new HashSet<Position>();
            // Staying own pawns that are not movers block their tiles; movers record their origin.
            foreach (var p in state.Pawns)
            {
                if (p.PlayerId != playerId || !p.IsAlive) continue;
                if (destinations.ContainsKey(p.Id)) origins[p.Id] = p.Position;
                else if (!movers.Contains(p.Id)) blocked.Add(p.Position);
            }
            // Any destination on a blocked tile makes the whole set unqueueable.
            foreach (var kv in destinations)
                if (blocked.Contains(kv.Value)) return false;

            // Maps each mover's origin tile to its id, to find which mover a destination waits on.
            var byOrigin = new Dictionary<Position, string>();
            foreach (var kv in origins) byOrigin[kv.Value] = kv.Key;

            var pending = new HashSet<string>(destinations.Keys);
            bool progress = true;
            // Repeatedly releases movers whose destination is not the origin of another pending
            // mover; releasing one may free others in the next pass. Example: A moves onto B's
            // tile and B onto an empty tile: B goes first, then A. A and B swapping tiles never
            // release.
            while (progress && pending.Count > 0)
            {
                progress = false;
                foreach (var id in pending.ToList())
                {
                    bool waitsOnOther = byOrigin.TryGetValue(destinations[id], out var occupant)
                        && occupant != id && pending.Contains(occupant);
                    if (!waitsOnOther)
                    {
                        pending.Remove(id);
                        progress = true;
                    }
                }
            }
            if (pending.Count == 0) return true;

            // A cycle can still be broken if one of its pawns has a free tile to step aside to.
            var targeted = new HashSet<Position>(destinations.Values);
            var occupiedTiles = new HashSet<Position>();
            foreach (var p in state.Pawns)
                if (p.IsAlive) occupiedTiles.Add(p.Position);
            // Leftover pawns count as queueable if any pending pawn has a move tile that is
            // neither occupied nor anyone's destination.
            foreach (var id in pending)
            {
                var pawn = state.Pawns.FirstOrDefault(p => p.Id == id);
                if (pawn == null) continue;
                foreach (var t in PathFinder.GetMoveTiles(state, pawn, null))
                    if (!occupiedTiles.Contains(t) && !targeted.Contains(t)) return true;
            }
            return false;
        }

        /// <summary>
        /// All k-subsets of 0..n-1 in lexicographic order, C(n,k) lists. Example: n = 4, k = 2
        /// gives six lists from [0,1] to [2,3]; k = 0 gives one empty list.
        /// </summary>
        private static List<List<int>> GetCombinations(int n, int k)
        {
            var result = new List<List<int>>();
            var current = new int[k];
            GenerateCombinations(result, current, 0, 0, n, k);
            return result;
        }

        private static void GenerateCombinations(List<List<int>> result, int[] current, int start, int depth, int n, int k)
        {
            if (depth == k)
            {
                result.Add(current.ToList());
                return;
            }
            // The upper bound n - k + depth leaves room for the remaining slots; current is reused
            // and copied by ToList on each completed subset.
            for (int i = start; i <= n - k + depth; i++)
            {
                current[depth] = i;
                GenerateCombinations(result, current, i + 1, depth + 1, n, k);
            }
        }
    }
}
