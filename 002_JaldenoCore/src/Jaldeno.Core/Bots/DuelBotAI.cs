/*
 * Chooses one bot player's orders for a simultaneous turn by searching and scoring simulated
 * outcomes. GenerateActions resets the per-thread caches and opens the validator's state cache,
 * then GenerateActionsCore runs two phases on one stopwatch. PredictOpponentMoves scores opponent
 * action sets against an idle bot and keeps a few distinct top lines. FindBestCounter resolves
 * each own candidate against every kept line and weights the results. Both phases use the same
 * pipeline: per-pawn option lists from GeneratePawnOptions, combinations of up to three pawns from
 * EnumerateCandidates, validation and a memo keyed by CandidateKey, resolution by TurnResolver,
 * then ScoreForPlayer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Bots
{
    /// <summary>
    /// One instance keeps the personality, plan, carry id, random source and config across
    /// decisions. The public Last* properties describe only the most recent GenerateActions call
    /// and are reset at its start.
    /// </summary>
    public class DuelBotAI
    {
        /// <summary>
        /// Never null after construction: the constructor substitutes a default DuelBotAIConfig.
        /// Many terms in ScoreForPlayer are skipped when they see a null config, which only happens
        /// in the prediction phase.
        /// </summary>
        private readonly DuelBotAIConfig _config;
        private readonly BotPersonality _personality;
        private readonly BotPlan _plan;
        /// <summary>
        /// Matched in ScoreForPlayer against the part of a pawn id after "_", so it holds the
        /// template part of the id, not a full pawn id.
        /// </summary>
        private readonly string _carryPawnId;
        /// <summary>
        /// Shared by every decision of this bot, so results depend on how many draws earlier
        /// decisions took. It drives the opening roll, candidate sampling in the counter phase,
        /// blunders, band picks and pawn forgetting, and it seeds the prediction phase's own
        /// Random.
        /// </summary>
        private readonly Random _rng;
        /// <summary>
        /// One resolver is reused for every simulated turn in both phases and in the escape check,
        /// with these two flags fixed for all of them.
        /// </summary>
        private readonly TurnResolver _turnResolver = new TurnResolver
        {
            ComputeMovePaths = false,
            ShareMapInSimulation = true
        };
        /// <summary>
        /// Its EnforceHumanEnterable flag is set from config in the constructor. Each decision
        /// wraps its use in BeginStateCache and EndStateCache inside GenerateActions.
        /// </summary>
        private readonly ActionValidator _actionValidator = new ActionValidator();
        /// <summary>
        /// Elapsed milliseconds at which ShouldStop first returned true, or -1 before that. Reset
        /// at the start of every decision so an old request does not cut a new search short.
        /// </summary>
        private long _stopRequestedAt = -1;

        /// <summary>
        /// A [ThreadStatic] field has its own value on each thread, and an initializer would only
        /// run on the first thread. These fields therefore start null or zero and are created
        /// lazily inside OrigPawn and KingRoomEscapes.
        /// </summary>
        [ThreadStatic]
        private static GameState _origIndexState;

        [ThreadStatic]
        private static int _origIndexCount;

        /// <summary>
        /// Maps pawn id to the pawn object of _origIndexState. When an id repeats, the first pawn
        /// with that id wins.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<string, Pawn> _origIndex;

        /// <summary>
        /// Cached reachable-tile counts keyed by packed king position and mobility. Entries are
        /// only valid for the map object held in _kingRoomMap.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<long, int> _kingRoomCache;

        [ThreadStatic]
        private static MapDefinition _kingRoomMap;

        /// <summary>Diagnostics for the last decision.</summary>
        public BotDecisionSignals LastSignals { get; private set; } = BotDecisionSignals.None;

        /// <summary>
        /// Drawn once per decision so every arrow candidate in OpeningBonus is judged against the
        /// same roll. A fresh draw per candidate would make otherwise equal candidates score
        /// differently at random.
        /// </summary>
        private double _openingRoll;

        /// <summary>
        /// Weight of the i-th predicted line; any line past the fifth reuses 0.10. FindBestCounter
        /// divides by the sum over the lines actually present. With three lines the sum is 1.0,
        /// giving 0.55, 0.30 and 0.15. With two lines the sum is 0.85, giving about 0.647 and
        /// 0.353.
        /// </summary>
        private static readonly float[] LineWeights =
        {
            0.55f,
            0.30f,
            0.15f,
            0.10f,
            0.10f,
        };

        /// <summary>
        /// Threshold for treating a score as a king kill. ScoreForPlayer adds 8000 for each dead
        /// enemy king. At or above 7000, PickWithinBand takes no band flip and LastSignals is
        /// flagged decisive.
        /// </summary>
        private const float KingKillScore = 7000f;

        /// <summary>Penalty P(hit) for a blindly-placed definite AoE on a pawn that did not move.</summary>
        private const float BlindStationaryHitChance = 0.9f;

        /// <summary>Multiple of a pawn's mobility within which it still pressures the enemy king.</summary>
        private const int KingPressureRadius = 2;

        /// <summary>
        /// Gives predicted opponents BotPersonality's default weights rather than this bot's own
        /// personality.
        /// </summary>
        private static readonly BotPersonality NeutralPersonality = new BotPersonality();

        /// <summary>
        /// Memoised full-state pawn lookup for simulated states. Rebuilt only when
        /// a different <see cref="GameState"/> (or pawn count) is seen on this
        /// thread.
        /// </summary>
        private static Pawn OrigPawn(GameState s, string id)
        {
            // A null id or state yields null instead of throwing. Every caller in this file passes
            // the pre-turn state, so the lookup returns a pawn as it stood before the simulated
            // turn.
            if (id == null || s == null) return null;
            if (_origIndex == null)
            {
                _origIndex = new Dictionary<string, Pawn>(StringComparer.Ordinal);
                _origIndexState = null;
            }
            // The index is rebuilt when a different state object arrives or when the pawn count of
            // the same object changed. Within one decision the original state repeats for
            // thousands of candidates, so the scan runs about once.
            if (!ReferenceEquals(s, _origIndexState) || s.Pawns.Count != _origIndexCount)
            {
                _origIndex.Clear();
                foreach (var p in s.Pawns)
                {
                    // Null pawns and null ids are skipped. ContainsKey keeps the first pawn seen
                    // for a duplicate id.
                    if (p != null && p.Id != null && !_origIndex.ContainsKey(p.Id))
                        _origIndex[p.Id] = p;
                }
                _origIndexState = s;
                _origIndexCount = s.Pawns.Count;
            }
            return _origIndex.TryGetValue(id, out var found) ? found : null;
        }

        /// <summary>BFS escape count with a per-map cache. King positions repeat
        /// heavily across candidate combos; the search is deterministic per state,
        /// so memoising is behaviour-neutral.</summary>
        private static int KingRoomEscapes(GameState newState, GameState originalState, Position pos, int mobility)
        {
            var map = newState.Map;
            // Caching only happens when the resolved state shares the very same Map object as the
            // input state and the map is non-null. Otherwise every call runs an uncached
            // PathFinder search.
            if (map == null || !ReferenceEquals(map, originalState.Map))
                return PathFinder.GetReachableTiles(newState, pos, mobility).Count;
            if (_kingRoomCache == null) _kingRoomCache = new Dictionary<long, int>();
            // The cache is scoped to one map object, so seeing a different map clears it before
            // any lookup.
            if (!ReferenceEquals(map, _kingRoomMap))
            {
                _kingRoomCache.Clear();
                _kingRoomMap = map;
            }
            // Packs X into bits 42 and up, the low 21 bits of Y into bits 21–41, and the low 21
            // bits of mobility into bits 0–20. For example, position (3,5) with mobility 2 gives
            // (3<<42) ^ (5<<21) ^ 2. The key holds only position and mobility, so a cached count
            // is reused for any state on this map.
            long key = ((long)pos.X << 42) ^ ((long)(pos.Y & 0x1FFFFF) << 21)
                       ^ (mobility & 0x1FFFFF);
            if (!_kingRoomCache.TryGetValue(key, out int room))
            {
                room = PathFinder.GetReachableTiles(newState, pos, mobility).Count;
                _kingRoomCache[key] = room;
            }
            return room;
        }

        /// <summary>
        /// Clears both thread-static caches and forgets the state and map they belonged to. Called
        /// before and after each decision, so no entry built from one decision's states is read by
        /// the next.
        /// </summary>
        private static void ResetCaches()
        {
            _kingRoomCache?.Clear();
            _kingRoomMap = null;
            _origIndex?.Clear();
            _origIndexState = null;
            _origIndexCount = 0;
        }

        /// <summary>
        /// Returns true once the hard limit passes. If a ShouldStop callback exists, it is polled
        /// until it first returns true, and the search then gets graceMs more, counted from the
        /// later of the stop request and the phase start. For example, a stop at 300 ms in a phase
        /// starting at 450 ms with 100 ms grace ends at 550 ms. Prediction passes 0 and 0, so it
        /// stops right away.
        /// </summary>
        private bool TimeUp(Stopwatch stopwatch, int limitMs, long phaseStartMs, int graceMs)
        {
            long elapsed = stopwatch.ElapsedMilliseconds;
            if (elapsed >= limitMs) return true;
            if (_config.ShouldStop != null)
            {
                if (_stopRequestedAt < 0 && _config.ShouldStop())
                    _stopRequestedAt = elapsed;
                if (_stopRequestedAt >= 0 && elapsed >= Math.Max(_stopRequestedAt, phaseStartMs) + graceMs)
                    return true;
            }
            return false;
        }

        public DuelBotAI(
            BotPersonality personality,
            BotPlan plan,
            string carryPawnId,
            Random rng,
            DuelBotAIConfig config = null)
        {
            _personality = personality;
            _plan = plan;
            _carryPawnId = carryPawnId;
            _rng = rng;
            // A null config falls back to defaults, which keeps _config non-null for every later
            // read.
            _config = config ?? new DuelBotAIConfig();
            _actionValidator.EnforceHumanEnterable = _config.HumanEnterableTurns;
        }

        /// <summary>
        /// Counts turn resolutions made in the counter phase, including king-escape checks, but not
        /// those made in prediction. It stays 0 when the bot has no pawns.
        /// </summary>
        public int LastEvaluationCount { get; private set; }
        /// <summary>
        /// Score of the candidate chosen by PickWithinBand, recorded before MaybeForgetAPawn can
        /// drop a pawn's orders.
        /// </summary>
        public float LastChosenScore { get; private set; }

        /// <summary>
        /// Entry point for one decision. The try/finally closes the validator cache and clears the
        /// thread-static caches even if the search throws.
        /// </summary>
        public PlayerActions GenerateActions(GameState state, string botPlayerId, string opponentPlayerId,
            PlayerActions knownOpponentActions = null)
        {
            ResetCaches();
            _actionValidator.BeginStateCache(state);
            try
            {
                return GenerateActionsCore(state, botPlayerId, opponentPlayerId, knownOpponentActions);
            }
            finally
            {
                _actionValidator.EndStateCache();
                ResetCaches();
            }
        }

        private PlayerActions GenerateActionsCore(GameState state, string botPlayerId, string opponentPlayerId,
            PlayerActions knownOpponentActions)
        {
            LastEvaluationCount = 0;
            LastChosenScore = 0f;
            LastSignals = BotDecisionSignals.None;
            // The roll is drawn before the no-pawn check, so one random draw is spent even when
            // the bot has nothing to order.
            _openingRoll = _rng.NextDouble();
            _stopRequestedAt = -1;
            var botPawns = state.GetPlayerPawns(botPlayerId).ToList();
            if (botPawns.Count == 0)
                return new PlayerActions { PlayerId = botPlayerId };

            var stopwatch = Stopwatch.StartNew();
            // Prediction gets a fraction of both budgets. For example, TimeLimitMs 1000,
            // MaxEvaluations 2000 and ratio 0.3 give prediction 300 ms and 600 evaluations. The
            // counter phase then has 1400 evaluations and runs until 1000 ms on the same
            // stopwatch, so it gets whatever time prediction left.
            int predictionTimeLimitMs = (int)(_config.TimeLimitMs * _config.PredictionBudgetRatio);
            int predictionMaxEvaluations = (int)(_config.MaxEvaluations * _config.PredictionBudgetRatio);

            var predictedLines = PredictOpponentMoves(state, opponentPlayerId, botPlayerId,
                stopwatch, predictionTimeLimitMs, predictionMaxEvaluations);
            // Actions the opponent has already committed are forced into every predicted line. An
            // empty known set leaves the predictions as they are.
            if (knownOpponentActions != null && knownOpponentActions.Actions.Count > 0)
                predictedLines = MergeKnownActions(predictedLines, knownOpponentActions, opponentPlayerId);
            return FindBestCounter(state, botPlayerId, predictedLines, stopwatch,
                _config.TimeLimitMs, _config.MaxEvaluations - predictionMaxEvaluations);
        }
        private List<PlayerActions> PredictOpponentMoves(GameState state, string opponentPlayerId,
            string botPlayerId, Stopwatch stopwatch, int timeLimitMs, int maxEvaluations)
        {
            var pawns = state.GetPlayerPawns(opponentPlayerId).ToList();
            // With no opponent pawns, a single empty line is returned. Callers rely on the list
            // never being empty, since FindBestCounter reads element 0.
            if (pawns.Count == 0) return new List<PlayerActions> { new PlayerActions { PlayerId = opponentPlayerId } };

            // The opponent's candidates are resolved against a bot that does nothing, so
            // predictions do not react to the bot's own possible moves.
            var emptyBot = new PlayerActions { PlayerId = botPlayerId };
            // Null opponent actions mean spell targeting here uses only current enemy positions,
            // not predicted moves.
            var perPawnOptions = pawns.Select(pawn => GeneratePawnOptions(state, pawn, opponentPlayerId, null, _config.MaxMovesPerPawn, _config.MaxSpellTargets)).ToList();
            var scored = new List<ScoredCandidate>();
            var memo = new Dictionary<CandidateKey, CandidateMemo>();
            int evaluationCount = 0;
            // A separate Random seeded from _rng means the number of draws taken by sampling here
            // does not shift the main generator's sequence beyond this one seed draw.
            var rng = new Random(_rng.Next());

            // Twice the evaluation budget is requested because invalid candidates cost no
            // evaluation and the generator may repeat tuples.
            foreach (var candidate in EnumerateCandidates(opponentPlayerId, pawns.Count, perPawnOptions, maxEvaluations * 2, rng))
            {
                if (evaluationCount >= maxEvaluations) break;
                if (TimeUp(stopwatch, timeLimitMs, 0, 0)) break;

                // Keys compare option actions by reference plus target position. BuildCandidate
                // reuses the same GameAction objects from perPawnOptions, so a repeated tuple hits
                // the memo.
                var key = new CandidateKey(candidate.Actions);
                // A repeat charges its earlier evaluation count again and re-adds its cached
                // score. A cached invalid entry is skipped with no charge.
                if (memo.TryGetValue(key, out var cached))
                {
                    if (!cached.Invalid)
                    {
                        evaluationCount += cached.Evaluations;
                        if (cached.Added)
                            scored.Add(new ScoredCandidate { Actions = ClonePlayerActions(candidate), Score = cached.Score });
                    }
                    continue;
                }

                // Candidates that fail validation or put two own pawns on one tile are memoised as
                // invalid and cost no evaluation.
                if (!_actionValidator.ValidateActions(state, candidate).IsValid ||
                    HasAlliedCollisions(state, opponentPlayerId, candidate))
                {
                    memo[key] = new CandidateMemo { Invalid = true };
                    continue;
                }

                int before = evaluationCount;
                bool added = false;
                float addedScore = 0f;

                try
                {
                    var result = _turnResolver.Resolve(state, candidate, emptyBot);
                    // Scored from the opponent's side with the neutral personality, the GroupPush
                    // plan, no carry and no config. A null config disables every config-gated term
                    // in ScoreForPlayer and uses its built-in defaults.
                    float score = ScoreForPlayer(result, state, opponentPlayerId, botPlayerId, NeutralPersonality, BotPlan.GroupPush, null);
                    score += CountActiveActions(candidate) * _config.ActionActivityBonus;
                    evaluationCount++;
                    scored.Add(new ScoredCandidate { Actions = ClonePlayerActions(candidate), Score = score });
                    added = true;
                    addedScore = score;
                }
                catch { }

                memo[key] = new CandidateMemo
                {
                    Evaluations = evaluationCount - before,
                    Added = added,
                    Score = addedScore
                };
            }

            // If nothing could be scored, an empty opponent line is returned, which
            // FindBestCounter treats as an idle opponent.
            if (scored.Count == 0) return new List<PlayerActions> { new PlayerActions { PlayerId = opponentPlayerId } };

            // Sorting by score, then by action signature, gives a deterministic order even for
            // equal scores.
            scored.Sort(CompareByScoreDesc);
            int k = Math.Max(1, _config.PredictionLines);
            var chosen = new List<PlayerActions>();
            foreach (var sc in scored)
            {
                // Distinct memo keys can still yield identical action lists. For example, two
                // different pawn combos where every pawn idles both give an empty list, so exact
                // duplicates are skipped. The loop stops at PredictionLines lines, with a minimum
                // of one.
                if (chosen.Any(l => CompareActionsSignature(l, sc.Actions) == 0))
                    continue;

                chosen.Add(sc.Actions);
                if (chosen.Count >= k) break;
            }
            return chosen;
        }

        /// <summary>
        /// When the opponent already committed real actions this turn, every predicted
        /// line includes them. A line keeps its own extra actions only for pawns not
        /// already engaged, and at most three distinct pawns are engaged in total.
        /// </summary>
        private static List<PlayerActions> MergeKnownActions(
            List<PlayerActions> lines, PlayerActions known, string opponentPlayerId)
        {
            // Collects the pawns the known actions already give orders to. An evolve counts for
            // the pawn it targets, following EngagedId.
            var engaged = new HashSet<string>(
                known.Actions.Select(EngagedId).Where(id => id != null), StringComparer.Ordinal);

            var result = new List<PlayerActions>();
            foreach (var line in lines)
            {
                // Each line starts from fresh copies of every known action, so changes to a merged
                // line never reach the caller's object.
                var actions = known.Actions.Select(CloneAction).ToList();
                var occupied = new HashSet<string>(engaged, StringComparer.Ordinal);
                foreach (var a in line.Actions)
                {
                    string pid = EngagedId(a);
                    // Predicted orders for a pawn the opponent has already committed are dropped,
                    // so the real orders for that pawn win.
                    if (pid != null && engaged.Contains(pid)) continue;
                    if (pid != null && !occupied.Contains(pid))
                    {
                        // A new pawn is only admitted while fewer than three distinct pawns are
                        // engaged; actions with no engaged id pass without a check. For example,
                        // known orders for A and B plus a line with orders for B, C and D keep C,
                        // while B and D are dropped.
                        if (occupied.Count >= 3) continue;
                        occupied.Add(pid);
                    }
                    actions.Add(CloneAction(a));
                }
                var candidate = new PlayerActions { PlayerId = opponentPlayerId, Actions = actions };
                // Lines that merge to identical action lists collapse into one.
                if (!result.Any(l => CompareActionsSignature(l, candidate) == 0))
                    result.Add(candidate);
            }
            // Only reached if no lines came in; the result is then a single line holding the known
            // actions alone.
            if (result.Count == 0)
                result.Add(new PlayerActions
                {
                    PlayerId = opponentPlayerId,
                    Actions = known.Actions.Select(CloneAction).ToList()
                });
            return result;
        }

        private static string EngagedId(GameAction a)
        {
            // An evolve engages its TargetPawnId, not its PawnId.
            if (a.Type == ActionType.Evolve && !string.IsNullOrEmpty(a.TargetPawnId))
                return a.TargetPawnId;
            // An empty or null PawnId yields null, so such an action engages no pawn in the merge
            // cap or in MaybeForgetAPawn.
            return !string.IsNullOrEmpty(a.PawnId) ? a.PawnId : null;
        }

        private static GameAction CloneAction(GameAction a) => new GameAction
        {
            Type = a.Type, PawnId = a.PawnId, TargetPosition = a.TargetPosition,
            SpellId = a.SpellId, TargetPawnId = a.TargetPawnId
        };

        private PlayerActions FindBestCounter(GameState state, string botPlayerId,
            List<PlayerActions> predictedLines, Stopwatch stopwatch, int totalTimeLimitMs,
            int maxEvaluations)
        {
            var myPawns = state.GetPlayerPawns(botPlayerId).ToList();
            if (myPawns.Count == 0) return new PlayerActions { PlayerId = botPlayerId };

            // The top prediction drives option generation, the set of other players, the opening
            // bonus and the king-escape check. Later lines only enter the weighted score.
            var primaryPredicted = predictedLines[0];
            int lineCount = Math.Max(1, predictedLines.Count);
            float weightSum = 0f;
            // Sums the weights of the lines actually present so weighted scores stay on the same
            // scale whatever the line count.
            for (int i = 0; i < lineCount; i++)
                weightSum += LineWeights[Math.Min(i, LineWeights.Length - 1)];

            // Every other living player besides the bot and the predicted opponent is simulated as
            // idle.
            var otherPlayersActions = new Dictionary<string, PlayerActions>();
            foreach (var player in state.Players)
            {
                if (player.IsEliminated || player.Id == botPlayerId || player.Id == primaryPredicted.PlayerId)
                    continue;
                otherPlayersActions[player.Id] = new PlayerActions { PlayerId = player.Id };
            }

            // Own options are shaped by the primary prediction's moves, which add threat tiles for
            // spell aiming.
            var perPawnOptions = myPawns.Select(p => GeneratePawnOptions(state, p, botPlayerId, primaryPredicted, _config.MaxMovesPerPawn, _config.MaxSpellTargets)).ToList();
            var scored = new List<ScoredCandidate>();
            var memo = new Dictionary<CandidateKey, CandidateMemo>();
            int evaluationCount = 0;
            bool earlyExit = false;

            // Marks the phase start so a stop request made during prediction still leaves this
            // phase its full grace period.
            long phaseStartMs = stopwatch.ElapsedMilliseconds;
            foreach (var candidate in EnumerateCandidates(botPlayerId, myPawns.Count, perPawnOptions, maxEvaluations * 2, _rng))
            {
                if (earlyExit || evaluationCount >= maxEvaluations) break;
                if (TimeUp(stopwatch, totalTimeLimitMs, phaseStartMs, _config.StopGraceMs))
                    break;

                var key = new CandidateKey(candidate.Actions);
                // A repeat replays its evaluation cost, score and early-exit flag, so a duplicate
                // of a lethal candidate also ends the search.
                if (memo.TryGetValue(key, out var cached))
                {
                    if (!cached.Invalid)
                    {
                        evaluationCount += cached.Evaluations;
                        if (cached.Added)
                            scored.Add(new ScoredCandidate { Actions = ClonePlayerActions(candidate), Score = cached.Score });
                        if (cached.EarlyExit) earlyExit = true;
                    }
                    continue;
                }

                if (!_actionValidator.ValidateActions(state, candidate).IsValid
                    || HasAlliedCollisions(state, botPlayerId, candidate))
                {
                    memo[key] = new CandidateMemo { Invalid = true };
                    continue;
                }

                int before = evaluationCount;
                bool added = false;
                bool candidateEarlyExit = false;
                float addedScore = 0f;

                try
                {
                    float weightedScore = 0f;
                    bool lethalForAll = true;
                    // Each candidate is resolved once per predicted line with every living
                    // player's actions. The list follows state.Players order.
                    for (int i = 0; i < lineCount; i++)
                    {
                        var predicted = predictedLines[i];
                        var allActions = new List<PlayerActions>();
                        foreach (var player in state.Players)
                        {
                            if (player.IsEliminated) continue;
                            if (player.Id == botPlayerId) allActions.Add(candidate);
                            else if (player.Id == predicted.PlayerId) allActions.Add(predicted);
                            else if (otherPlayersActions.TryGetValue(player.Id, out var a)) allActions.Add(a);
                        }

                        var result = _turnResolver.Resolve(state, allActions);
                        float lineScore = ScoreForPlayer(result, state, botPlayerId, predicted.PlayerId, _personality, _plan, _carryPawnId, _config);
                        evaluationCount++;
                        // Line weights are normalised by weightSum. For example, a line score of
                        // 1000 with three lines adds 550, 300 and 150 from the first, second and
                        // third lines.
                        weightedScore += lineScore * LineWeights[Math.Min(i, LineWeights.Length - 1)] / weightSum;
                        var oppKing = result.NewState.GetKing(predicted.PlayerId);
                        var myKing = result.NewState.GetKing(botPlayerId);
                        // Lethal only if this line ends with the opponent king dead and the bot's
                        // king alive. One line failing clears the flag.
                        if (!(oppKing != null && !oppKing.IsAlive && myKing != null && myKing.IsAlive))
                            lethalForAll = false;
                    }

                    // The activity and opening bonuses are added once per candidate, not once per
                    // line.
                    weightedScore += CountActiveActions(candidate) * _config.ActionActivityBonus;
                    weightedScore += OpeningBonus(state, candidate, botPlayerId, primaryPredicted.PlayerId);
                    scored.Add(new ScoredCandidate { Actions = ClonePlayerActions(candidate), Score = weightedScore });
                    added = true;
                    addedScore = weightedScore;

                    // A kill that the opponent's predicted turns cannot prevent ends the search.
                    if (lethalForAll && _config.LethalKingEscapeCheck)
                    {
                        // When enabled, a lethal candidate must also survive every single-tile
                        // king escape. This check adds its resolutions to evaluationCount beyond
                        // the per-line count.
                        lethalForAll = LethalSurvivesKingEscapes(state, candidate, botPlayerId,
                            primaryPredicted.PlayerId, otherPlayersActions, ref evaluationCount);
                    }
                    // An early exit stops enumeration after this candidate, but the final pick
                    // still sorts every scored candidate.
                    if (lethalForAll)
                    {
                        earlyExit = true;
                        candidateEarlyExit = true;
                    }
                }
                catch { }

                memo[key] = new CandidateMemo
                {
                    Evaluations = evaluationCount - before,
                    Added = added,
                    Score = addedScore,
                    EarlyExit = candidateEarlyExit
                };
            }

            LastEvaluationCount = evaluationCount;
            if (scored.Count == 0)
                return new PlayerActions { PlayerId = botPlayerId };

            scored.Sort(CompareByScoreDesc);
            // Picks the candidate before any mistake injection. LastChosenScore keeps the score of
            // this picked candidate.
            var picked = PickWithinBand(scored);
            LastChosenScore = picked.Score;
            var chosen = MaybeForgetAPawn(picked.Actions, state);

            // Gap between the two best scores; with a single candidate it is float.MaxValue.
            float gap = scored.Count > 1 ? scored[0].Score - scored[1].Score : float.MaxValue;
            // The decisive flag uses the top sorted score, not the picked one, so a band or
            // blunder pick still reports a king kill as available.
            LastSignals = new BotDecisionSignals(
                earlyExit || scored[0].Score >= KingKillScore,
                evaluationCount,
                gap);
            return chosen;
        }

        /// <summary>
        /// Mistake injection: with probability SkipPawnChance drop every order of one
        /// random engaged non-king pawn (it idles). Never influences
        /// <see cref="LastChosenScore"/>.
        /// </summary>
        private PlayerActions MaybeForgetAPawn(PlayerActions actions, GameState state)
        {
            // A chance of zero or below returns the chosen actions unchanged without drawing from
            // the random source.
            if (_config.SkipPawnChance <= 0) return actions;
            if (_rng.NextDouble() >= _config.SkipPawnChance) return actions;

            // A pawn id not found in the state counts as non-king here, since a null IsKing is not
            // true.
            var engaged = actions.Actions.Select(EngagedId)
                .Where(id => id != null)
                .Where(id => state.Pawns.Find(p => p.Id == id)?.IsKing != true)
                .Distinct(StringComparer.Ordinal).ToList();
            if (engaged.Count == 0) return actions;

            string forgotten = engaged[_rng.Next(engaged.Count)];
            var trimmed = ClonePlayerActions(actions);
            // Removes every order whose engaged id matches, including an evolve aimed at that
            // pawn. It works on a clone, so the scored candidate stays intact.
            trimmed.Actions.RemoveAll(a => EngagedId(a) == forgotten);
            return trimmed;
        }

        private ScoredCandidate PickWithinBand(List<ScoredCandidate> sortedDesc)
        {
            var best = sortedDesc[0];

            // Blunder gate runs regardless of Randomness — a near-perfect bot stays beatable.
            if (_config.BlunderChance > 0f && sortedDesc.Count > 1 && _rng.NextDouble() < _config.BlunderChance)
            {
                var blunders = new List<ScoredCandidate>();
                for (int i = 1; i < sortedDesc.Count; i++)
                {
                    // The list is sorted by descending score, so the first candidate outside the
                    // band ends the scan.
                    if (best.Score - sortedDesc[i].Score > _config.BlunderBand) break;
                    blunders.Add(sortedDesc[i]);
                }
                if (blunders.Count > 0)
                    return blunders[_rng.Next(blunders.Count)];
            }

            if (_personality.Randomness <= 0f || sortedDesc.Count == 1)
                return best;

            // A king kill is lethal now — any flip risks a losing exchange.
            if (best.Score >= KingKillScore)
                return best;

            // Randomness is clamped to [0,1]. For example, 0.5 gives a band of 700 and 1.0 gives
            // 1150. Values at or below zero already returned above.
            float band = 250f + 900f * Math.Clamp(_personality.Randomness, 0f, 1f);
            int bestActive = CountActiveActions(best.Actions);
            int bestChampions = EngagedChampionCount(best.Actions);

            var pool = new List<ScoredCandidate> { best };
            for (int i = 1; i < sortedDesc.Count; i++)
            {
                var sc = sortedDesc[i];
                if (best.Score - sc.Score > band) break;
                // Quality floor: the flip may not use fewer active actions than the best
                // line nor engage fewer champions.
                if (CountActiveActions(sc.Actions) >= bestActive
                    && EngagedChampionCount(sc.Actions) >= bestChampions)
                    pool.Add(sc);
            }
            // Uniform choice over the pool, which always includes the best line.
            return pool[_rng.Next(pool.Count)];
        }

        private static int EngagedChampionCount(PlayerActions actions)
        {
            // Distinct PAWNS: a pawn move/cast and an evolve targeting the same
            // pawn engage ONE champion.
            return actions.Actions
                .Select(a => a.Type == ActionType.Evolve && !string.IsNullOrEmpty(a.TargetPawnId)
                    ? a.TargetPawnId : a.PawnId)
                .Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal).Count();
        }

        /// <summary>
        /// Yields candidates lazily, so consumers stop pulling at their budget. Each candidate
        /// gives orders to one combination of up to three pawns. A pawn's empty option lets a
        /// chosen pawn idle, and pawns outside the combination get no orders.
        /// </summary>
        private IEnumerable<PlayerActions> EnumerateCandidates(
            string playerId,
            int pawnCount,
            List<List<List<GameAction>>> perPawnOptions,
            int maxCandidates,
            Random rng)
        {
            // For example, five pawns give C(5,3) = 10 combinations and two pawns give one. No
            // pawns give none, and nothing is yielded.
            var combos = GetCombinations(pawnCount, Math.Min(pawnCount, 3));
            if (combos.Count == 0) yield break;

            if (!_config.FairSampling)
            {
                // Legacy: an ordered cartesian walk over every option tuple of each
                // combo in turn. Consumers break out after their budget.
                foreach (var combo in combos)
                {
                    // Counts are at least 1, so a combination with an empty option list still
                    // yields one candidate. BuildCandidate then skips that pawn.
                    var counts = combo.Select(i => Math.Max(1, perPawnOptions[i].Count)).ToArray();
                    var indices = new int[combo.Count];
                    bool done = false;
                    while (!done)
                    {
                        yield return BuildCandidate(playerId, combo, indices, perPawnOptions);
                        // In this mode the first combinations in lexicographic order can use the
                        // whole budget before later pawn sets are reached.
                        done = !IncrementIndices(indices, counts);
                    }
                }
            }
            else
            {
                // Round-robin across combos: combos whose full option count fits the
                // per-combo budget are enumerated exhaustively; larger combos draw
                // random tuples until the per-combo cap is reached.
                int perCombo = Math.Max(12, maxCandidates / combos.Count);

                var counts = combos.Select(c => c.Select(i => Math.Max(1, perPawnOptions[i].Count)).ToArray()).ToList();
                var indices = combos.Select(c => new int[c.Count]).ToArray();
                var exhaustive = new bool[combos.Count];
                var exhausted = new bool[combos.Count];
                var emitted = new int[combos.Count];
                for (int c = 0; c < combos.Count; c++)
                {
                    long product = 1;
                    // The product loop breaks as soon as it exceeds the share, so large option
                    // counts cannot overflow. For example, counts {4,5,6} give 120, which is
                    // walked in full under a 120 share. Counts {10,10,10} exceed it and are
                    // sampled.
                    foreach (int k in counts[c]) { product *= k; if (product > perCombo) break; }
                    exhaustive[c] = product <= perCombo;
                }

                int total = 0;
                bool any = true;
                // One round emits a candidate from each combination not yet exhausted. Rounds
                // repeat until all are done or the total budget is reached.
                while (any && total < maxCandidates)
                {
                    any = false;
                    for (int c = 0; c < combos.Count && total < maxCandidates; c++)
                    {
                        if (exhausted[c]) continue;
                        any = true;

                        // A sampled combination's first candidate uses all-zero indices, meaning
                        // every pawn idles. Later ones are random tuples, which may repeat and are
                        // absorbed by the callers' memo.
                        yield return BuildCandidate(playerId, combos[c], indices[c], perPawnOptions);
                        total++;
                        emitted[c]++;

                        if (exhaustive[c])
                        {
                            if (!IncrementIndices(indices[c], counts[c]))
                                exhausted[c] = true;
                        }
                        else if (emitted[c] >= perCombo)
                        {
                            exhausted[c] = true;
                        }
                        else
                        {
                            for (int k = 0; k < indices[c].Length; k++)
                                indices[c][k] = rng.Next(counts[c][k]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Concatenates each chosen pawn's option in combination order. It reuses the option's
        /// GameAction objects instead of copying them, which CandidateKey's reference comparison
        /// depends on.
        /// </summary>
        private static PlayerActions BuildCandidate(string playerId, List<int> pawnIndices,
            int[] indices, List<List<List<GameAction>>> perPawnOptions)
        {
            var pa = new PlayerActions { PlayerId = playerId };
            for (int i = 0; i < pawnIndices.Count; i++)
            {
                var opts = perPawnOptions[pawnIndices[i]];
                if (opts.Count == 0) continue;
                // The index is clamped to the last option as a guard for indices past the list
                // end.
                pa.Actions.AddRange(opts[Math.Min(indices[i], opts.Count - 1)]);
            }
            return pa;
        }

        /// <summary>
        /// Scores a resolved turn from meId's side, with positive values favouring meId. With a
        /// null config, every block gated on config is skipped and the ?? defaults apply; only the
        /// prediction phase passes null. Most terms are scaled by the personality weights computed
        /// first.
        /// </summary>
        private static float ScoreForPlayer(
            TurnResult result, GameState originalState, string meId, string enemyId,
            BotPersonality personality, BotPlan plan, string carryPawnId,
            DuelBotAIConfig config = null)
        {
            bool duelAwarePositioning = config?.DuelAwarePositioning ?? false;
            var s = result.NewState;
            float score = 0f;

            // Aggression 0.5 -> 1.0  |  Aggression 0.0 -> 0.6, 1.0 -> 1.4
            float wAggro = 0.6f + (0.8f * personality.Aggression);

            // Protection 0.5 -> 1.0  |  Protection 0.0 -> 0.6, 1.0 -> 1.4
            float wProtect = 0.6f + (0.8f * personality.Protection);
            // For example, Greed 0 gives 0.4, 0.5 gives 1.0 and 1 gives 1.6. The evolve and revive
            // weights use the same mapping.
            float wGreed = 0.4f + (1.2f * personality.Greed);
            float wEvolve = 0.4f + (1.2f * personality.EvolveEagerness);
            float wRevive = 0.4f + (1.2f * personality.ReviveEagerness);
            // RiskTolerance 0 gives 1.5 and 1 gives 0.5, so bolder personalities care less about
            // losses and exposure.
            float wCaution = 1.5f - personality.RiskTolerance;

            // weight plan multipliers
            switch (plan)
            {
                // Plan multipliers apply on top of personality. GroupPush and DaggerHunt-only
                // behaviour get no change in the Greed weight here, and GroupPush has no case at
                // all.
                case BotPlan.RushKing:
                    wAggro *= 1.5f;
                    wGreed *= 0.6f;
                    break;
                case BotPlan.FarmEnergy:
                    wGreed *= 2.0f;
                    wAggro *= 0.7f;
                    break;
                case BotPlan.EvolveCarry:
                    wEvolve *= 2.0f;
                    wGreed *= 1.4f;
                    break;
                case BotPlan.ProtectKing:
                    wProtect *= 1.8f;
                    wAggro *= 0.6f;
                    // discourage hasty suicidal duels
                    wCaution *= 1.3f;
                    break;
                case BotPlan.DaggerHunt:
                    wAggro *= 1.2f;
                    wEvolve *= 1.3f;
                    break;
            }

            // identify target
            var enemyIds = new HashSet<string>();
            // Enemies are the other players not eliminated in the resolved state.
            foreach (var p in s.Players)
            {
                if (p.Id != meId && !p.IsEliminated) enemyIds.Add(p.Id);
            }
            if (config != null)
            {
                // Greed fades as the game goes on and is cut while an enemy can reach our king.
                if (config.LateGameGreedFade > 0f)
                    wGreed *= 1f - config.LateGameGreedFade * Math.Min(1f, originalState.TurnNumber / 20f);
                // For example, a fade of 0.5 at turn 10 multiplies greed by 1 − 0.5 × 0.5 = 0.75.
                // From turn 20 on, the full fade applies.
                if (config.KingDangerGreedCut > 0f)
                {
                    var ownKing = originalState.GetKing(meId);
                    // Danger is judged on pre-turn positions: any living enemy non-king within its
                    // effective mobility plus one of the bot's king.
                    if (ownKing != null && ownKing.IsAlive && originalState.Pawns.Any(p =>
                            p.IsAlive && !p.IsKing && enemyIds.Contains(p.PlayerId)
                            && p.Position.DistanceTo(ownKing.Position) <= p.EffectiveMobility + 1))
                        wGreed *= 1f - config.KingDangerGreedCut;
                }
            }

            // If every other player is eliminated, the given enemy id is used so enemy-king and
            // kill terms can still be read.
            if (enemyIds.Count == 0)
                enemyIds.Add(enemyId);

            // King preservation and enemy king kills.
            var myKing = s.GetKing(meId);
            // A dead or missing own king costs 10000. A living one earns its health × 100 ×
            // wProtect, so keeping health counts even without kills.
            if (myKing == null || !myKing.IsAlive) score -= 10000f;
            else score += (myKing.Health * 100f) * wProtect;
            foreach (var ek in enemyIds)
            {
                var enemyKing = s.GetKing(ek);
                // Adds 8000 for every enemy king dead in the resolved state. This is what
                // KingKillScore detects.
                if (enemyKing != null && !enemyKing.IsAlive) score += 8000f;
            }

            // Hunt opponents: deaths and the living
            foreach (var ek in enemyIds)
            {
                bool kingAlive = s.GetKing(ek)?.IsAlive ?? false;
                foreach (var p in s.Pawns)
                {
                    if (p.PlayerId != ek || p.IsAlive) continue;
                    var orig = OrigPawn(originalState, p.Id);
                    // Only pawns alive before the turn and dead after it count as kills. Kings
                    // count here too, on top of the 8000.
                    if (orig == null || !orig.IsAlive) continue; // only pawns alive before this turn count
                    float value = (config?.KillValue ?? 1500f) + (int)orig.Level * 300f;
                    // A kill is worth 250 less while its owner's king lives. For example, a level
                    // cast to 1 gives 1500 + 300 − 250 = 1550, times wAggro.
                    if (kingAlive) value -= 250f;
                    score += value * wAggro;
                }
            }

            // lose points for own deaths
            foreach (var p in s.Pawns)
            {
                if (p.PlayerId != meId || p.IsAlive) continue;
                var orig = OrigPawn(originalState, p.Id);
                if (orig == null || !orig.IsAlive) continue;
                // Own losses use the same pre-turn check, costing 900 plus 250 per level step,
                // scaled by wCaution.
                score -= ((config?.LossValue ?? 900f) + (int)orig.Level * 250f) * wCaution;
            }

            int myLivingChampions = 0, enemyDeaths = 0;
            foreach (var p in s.Pawns)
            {
                // The living count includes the own king. The death count covers every dead enemy
                // pawn in the resolved state, not only those killed this turn.
                if (p.PlayerId == meId && p.IsAlive) myLivingChampions++;
                if (enemyIds.Contains(p.PlayerId) && !p.IsAlive) enemyDeaths++;
            }
            score += myLivingChampions * 50f * wProtect;
            score += enemyDeaths * 200f * wAggro;

            // Energy gathered. A king collecting on a tile within enemy lethal reach
            // is scaled by KingGreedScale.
            foreach (var evt in result.Events)
            {
                // Each energy collection by meId scores OrbValue × wGreed, scaled further for a
                // king collecting in danger.
                if (evt is EnergyCollectedEvent eco && eco.PlayerId == meId)
                {
                    float qty = 1f;
                    if (config != null && config.KingGreedScale != 1f
                        && !string.IsNullOrEmpty(eco.PawnId))
                    {
                        var collector = result.NewState.Pawns.FirstOrDefault(cp => cp.Id == eco.PawnId);
                        // KingGreedScale applies only when the collector is a king standing on a
                        // tile that an enemy non-king with a duel score at or above the king's can
                        // reach.
                        if (collector != null && collector.IsKing
                            && TileInEnemyLethalReach(result.NewState, collector.Position, collector, enemyIds))
                            qty = config.KingGreedScale;
                    }
                    score += (config?.OrbValue ?? 150f) * wGreed * qty;

                    // contested orb: extra reward when an enemy could also reach this tile.
                    if (config != null && config.ContestedOrbBonus > 0f
                        && originalState.Pawns.Any(ep => ep.IsAlive && enemyIds.Contains(ep.PlayerId)
                            && ep.Position.DistanceTo(eco.Position) <= ep.EffectiveMobility))
                        score += config.ContestedOrbBonus * wGreed;
                }
            }
            // Pawns standing on energy tiles after the move.
            if (s.Map != null)
                foreach (var mp in s.GetPlayerPawns(meId))
                {
                    // Counts map energy tiles only, not pickups. The king-in-reach scale applies
                    // only when a config is present.
                    if (s.Map.GetTile(mp.Position) != TileType.Energy) continue;
                    float qty = mp.IsKing && config != null && TileInEnemyLethalReach(s, mp.Position, mp, enemyIds)
                        ? config.KingGreedScale : 1f;
                    score += (config?.EnergyTileValue ?? 200f) * wGreed * qty;
                }

            // evolutions — EvolvePlan=false falls back to flat Silver/Gold values.
            bool evolvePlan = config?.EvolvePlan ?? true;
            // Credits the current level of every own pawn, so a level held before the turn adds
            // the same amount to every candidate that leaves that pawn unchanged.
            foreach (var p in s.GetPlayerPawns(meId))
            {
                float evValue;
                if (evolvePlan)
                {
                    var templateId = TemplateIdOf(p.Id);
                    // A Gold pawn is credited for both steps. For example, plan values of 1 and 1
                    // give 150 + 300 = 450.
                    evValue = p.Level == EvolutionLevel.Silver
                        ? 150f * BotDraftBrain.EvolveValue(templateId, EvolutionLevel.Silver)
                        : p.Level == EvolutionLevel.Gold
                            ? 150f * BotDraftBrain.EvolveValue(templateId, EvolutionLevel.Silver)
                              + 300f * BotDraftBrain.EvolveValue(templateId, EvolutionLevel.Gold)
                            : 0f;
                    if (config != null && config.EvolvePlanCarryBoost != 1f)
                    {
                        if (templateId == "sakor" && p.Level >= EvolutionLevel.Silver)
                            evValue *= config.EvolvePlanCarryBoost;
                        if (templateId == "narkuss" && p.Level == EvolutionLevel.Gold)
                            evValue *= config.EvolvePlanCarryBoost;
                    }
                    // This template's value is tripled under DaggerHunt and otherwise scaled by
                    // TiooOffPlanEvolveScale, with 1 when there is no config.
                    if (templateId == "tioo")
                        evValue *= plan == BotPlan.DaggerHunt
                            ? 3f : (config?.TiooOffPlanEvolveScale ?? 1f);
                }
                else
                {
                    evValue = p.Level == EvolutionLevel.Silver ? 150f
                        : p.Level == EvolutionLevel.Gold ? 300f : 0f;
                }
                // Pawns at the base level, or with non-positive plan value, add nothing and skip
                // the carry check.
                if (evValue <= 0f) continue;
                // the chosen carry counts double
                bool isCarry = carryPawnId != null
                    && p.Id.EndsWith("_" + carryPawnId, StringComparison.Ordinal);
                // The carry check is a suffix match on "_" plus the carry id. A matching pawn's
                // value is doubled.
                score += evValue * (config?.EvolveValueMultiplier ?? 1f)
                    * wEvolve * (isCarry ? 2f : 1f);
            }

            // resurrections
            foreach (var evt in result.Events)
            {
                if (evt is ResurrectEvent res)
                {
                    // Only revives whose pawn belongs to meId in the resolved state are credited.
                    if (s.Pawns.Any(p => p.Id == res.RevivedPawnId && p.PlayerId == meId))
                        score += (config?.ReviveValue ?? 600f) * wRevive;
                }
            }

            // new status effects on enemies
            foreach (var ek in enemyIds)
            {
                var enemies = s.GetPlayerPawns(ek);
                foreach (var ep in enemies)
                {
                    var origEp = OrigPawn(originalState, ep.Id);
                    if (origEp == null) continue;
                    foreach (var eff in ep.StatusEffects)
                    {
                        // Only effect types the enemy pawn did not have before the turn are
                        // credited. Refreshing an existing effect earns nothing.
                        if (!origEp.StatusEffects.Any(e => e.Type == eff.Type))
                        {
                            switch (eff.Type)
                            {
                                case StatusEffectType.Silence:
                                    score += 400f * wAggro;
                                    break;
                                case StatusEffectType.Paralysis:
                                case StatusEffectType.Freeze:
                                case StatusEffectType.Immobile:
                                case StatusEffectType.Stun:
                                    float immobScore = 400f;
                                    if (config?.ImmobilizeByTarget ?? true)
                                    {
                                        // By target class: a summon is near-free, the king is the
                                        // kill, and an escape-dash champion wriggles out.
                                        immobScore = ep.IsSummon ? 100f : ep.IsKing ? 600f : 400f;
                                        // For example, freezing a king that has an escape dash
                                        // gives 600 × 0.4 = 240, times wAggro.
                                        if (ep.HasEscapeDash) immobScore *= 0.4f;
                                    }
                                    score += immobScore * wAggro;
                                    break;
                                case StatusEffectType.PredatorMark:
                                    score += (ep.IsKing ? 2500f : 450f) * wAggro;
                                    break;
                            }
                        }
                    }
                }
            }

            var myPawns = s.GetPlayerPawns(meId);
            foreach (var p in myPawns)
            {
                var origP = OrigPawn(originalState, p.Id);
                if (origP == null) continue;

                foreach (var eff in p.StatusEffects)
                {
                    // Gained protective or duel effects are rewarded. Newly gained disabling
                    // effects are penalised, at 1200 on a king and 400 otherwise.
                    if (!origP.StatusEffects.Any(e => e.Type == eff.Type))
                    {
                        switch (eff.Type)
                        {
                            case StatusEffectType.Invulnerability:
                            case StatusEffectType.WinAllDuels:
                                score += 600f * wProtect;
                                break;
                            case StatusEffectType.Shield:
                                score += 300f * wProtect;
                                break;
                            case StatusEffectType.DuelBonus:
                                score += 150f * eff.Value * wAggro;
                                break;
                            case StatusEffectType.Silence:
                            case StatusEffectType.Paralysis:
                            case StatusEffectType.Freeze:
                            case StatusEffectType.Immobile:
                            case StatusEffectType.Stun:
                                score -= (p.IsKing ? 1200f : 400f) * wCaution;
                                break;
                        }
                    }
                }
            }

            // evasion (blind-cast exposure)
            score -= BlindImpactRisk(s, originalState, meId, enemyIds,
                config?.BlindStationaryPenalty ?? true) * wCaution;

            // positional and geometric shaping
            score += PlanPositionScore(s, meId, enemyIds, plan, wAggro, wProtect, duelAwarePositioning);

            // King room: escape tiles and distance to the nearest enemy.
            if (config != null && config.KingRoomScale > 0 && myKing != null && myKing.IsAlive)
            {
                // Escapes are capped at 8 and worth 20 each; distance to the nearest living enemy
                // pawn, kings included, is capped at 6 and worth 12 each. For example, 5 escapes
                // and distance 3 give 100 + 36 = 136 before scaling. A king with no mobility gets
                // 0 escapes.
                int kingMob = Math.Max(myKing.Mobility, myKing.EffectiveMobility);
                int escapes = kingMob > 0 ? KingRoomEscapes(s, originalState, myKing.Position, kingMob) : 0;
                int threatDist = int.MaxValue;
                foreach (var p in s.Pawns)
                {
                    if (!p.IsAlive) continue;
                    if (enemyIds.Contains(p.PlayerId))
                        threatDist = Math.Min(threatDist, myKing.Position.DistanceTo(p.Position));
                }
                float kingRoom = Math.Min(escapes, 8) * 20f
                    + (threatDist == int.MaxValue ? 0f : Math.Min(threatDist, 6) * 12f);
                score += config.KingRoomScale * kingRoom * wProtect;
            }

            // King-front penalty: per living non-king pawn that stands farther from
            // the enemy king than our own king does.
            if (config != null && config.KingFrontPenalty > 0 && myKing != null && myKing.IsAlive)
            {
                // Uses the first living enemy king found. With no living enemy king the penalty is
                // skipped.
                Pawn enemyKing = null;
                foreach (var ek in enemyIds)
                {
                    enemyKing = s.GetKing(ek);
                    if (enemyKing != null && enemyKing.IsAlive) break;
                    enemyKing = null;
                }
                if (enemyKing != null)
                {
                    int kingDist = myKing.Position.DistanceTo(enemyKing.Position);
                    // For example, own king at distance 4 and pawns at 3, 6 and 7 gives two pawns
                    // counted.
                    int ahead = s.GetPlayerPawns(meId).Count(pp =>
                        pp.IsAlive && !pp.IsKing && pp.Position.DistanceTo(enemyKing.Position) > kingDist);
                    if (ahead > 0) score -= config.KingFrontPenalty * ahead * wProtect;
                }
            }

            // King-back penalty: our king is closer to the enemy king than the median
            // of our other living pawns.
            if (config != null && config.KingBackPenalty > 0 && myKing != null && myKing.IsAlive)
            {
                Pawn enemyKing = null;
                foreach (var ek in enemyIds)
                {
                    enemyKing = s.GetKing(ek);
                    if (enemyKing != null && enemyKing.IsAlive) break;
                    enemyKing = null;
                }
                if (enemyKing != null)
                {
                    var dists = s.GetPlayerPawns(meId)
                        .Where(pp => pp.IsAlive && !pp.IsKing)
                        .Select(pp => pp.Position.DistanceTo(enemyKing.Position))
                        .OrderBy(d => d).ToList();
                    if (dists.Count > 0)
                    {
                        // Takes the upper median for an even count. For example, distances [2,5,7]
                        // give 5; a king at distance 3 is penalised 2 × KingBackPenalty ×
                        // wProtect.
                        int pack = dists[dists.Count / 2];
                        int kingDist = myKing.Position.DistanceTo(enemyKing.Position);
                        if (kingDist < pack)
                            score -= config.KingBackPenalty * (pack - kingDist) * wProtect;
                    }
                }
            }

            // Our pending AoE spells that will land on enemy pawns.
            if (config != null && config.PendingThreatValue > 0f)
            {
                foreach (var pending in s.PendingDelayedSpells)
                {
                    // Only meId's own delayed spells with a living caster and a known AoE spell
                    // count.
                    if (OwnerOf(pending.CasterId) != meId) continue;
                    var caster = s.Pawns.FirstOrDefault(p => p.Id == pending.CasterId);
                    var spell = caster?.Spells.FirstOrDefault(sp => sp.Id == pending.SpellId);
                    if (caster == null || spell == null) continue;
                    if (spell.Type != SpellType.Aoe) continue;
                    var tiles = SpellExecutor.GetAffectedTiles(spell, caster.Position,
                        spell.ResolvesAtCasterPosition ? caster.Position : pending.TargetPosition);
                    // Spells landing within a turn count fully; later ones count at 0.6.
                    float promptness = pending.TurnsRemaining <= 1 ? 1f : 0.6f;
                    foreach (var ek in enemyIds)
                    foreach (var ep in s.GetPlayerPawns(ek))
                    {
                        if (!ep.IsAlive || !tiles.Contains(ep.Position)) continue;
                        // The pinned value applies only to a target that lands this turn, cannot
                        // move and has no escape dash, and only when that value is configured. A
                        // king takes the full threat and other pawns a third.
                        float threat = pending.TurnsRemaining <= 1 && ep.IsMovementBlocked
                                       && !ep.HasEscapeDash && (config.PendingPinnedThreatValue > 0f)
                            ? config.PendingPinnedThreatValue
                            : config.PendingThreatValue;
                        score += (ep.IsKing ? threat : threat / 3f) * promptness * wAggro;
                    }
                }
            }

            // King pressure: own pawns that outdraw the enemy king and can reach it.
            if (config != null && config.KingPressureValue > 0f)
            {
                foreach (var ek in enemyIds)
                {
                    var ekKing = s.GetKing(ek);
                    if (ekKing == null || !ekKing.IsAlive) continue;
                    int kingScore = DuelCalc.GetEffectiveDuelScore(ekKing);
                    foreach (var p in s.GetPlayerPawns(meId))
                    {
                        if (!p.IsAlive || p.IsKing) continue;
                        // Only pawns whose effective duel score beats the enemy king's count.
                        if (DuelCalc.GetEffectiveDuelScore(p) <= kingScore) continue;
                        int mob = Math.Max(1, p.EffectiveMobility);
                        int kingDist = p.Position.DistanceTo(ekKing.Position);
                        // For example, with mobility 3, a distance of up to 3 earns twice the
                        // value and up to 6 earns it once.
                        if (kingDist <= mob) score += config.KingPressureValue * 2f * wAggro;
                        else if (kingDist <= KingPressureRadius * mob) score += config.KingPressureValue * wAggro;
                    }
                }
            }

            if (config?.SummonBodyguard == true) score += SummonBodyguardScore(s, meId, enemyIds, wProtect);

            if (config?.BoomWalker ?? true) score += BoomWalkerScore(s, meId, enemyIds, wAggro, wCaution);

            if (plan == BotPlan.DaggerHunt && (config?.DaggerHunter ?? true))
                score += DaggerHunterScore(s, meId, enemyIds, wAggro);

            // duel-aware positioning: own pawns within reach of enemies that beat or tie them
            if (duelAwarePositioning)
            {
                foreach (var p in s.GetPlayerPawns(meId))
                {
                    if (!p.IsAlive || p.IsKing) continue;
                    // A pawn that cannot lose a duel skips both penalties and falls into the
                    // reward branch.
                    bool noLoss = p.HasEffect(StatusEffectType.Invulnerability)
                        || p.HasEffect(StatusEffectType.WinAllDuels);
                    float levelWeight = 1f + (int)p.Level * 0.5f;
                    foreach (var ep in s.Pawns)
                    {
                        if (!ep.IsAlive || ep.IsKing || !enemyIds.Contains(ep.PlayerId)) continue;
                        int enemyMob = Math.Min(ep.EffectiveMobility, 8);
                        int dist = ep.Position.DistanceTo(p.Position);
                        if (dist > enemyMob) continue;
                        bool enemyWins = ep.DuelScore > p.DuelScore || ep.HasEffect(StatusEffectType.WinAllDuels);
                        bool enemyTies = ep.DuelScore == p.DuelScore;
                        // Enemy mobility is capped at 8. For example, mobility 5 at distance 2
                        // gives 1 + 3 × 0.25 = 1.75, and the bonus term stops growing after a
                        // margin of 4.
                        float closeness = 1f + Math.Min(4, enemyMob - dist) * 0.25f;
                        if (enemyWins && !noLoss) score -= 90f * levelWeight * closeness * wCaution;
                        else if (enemyTies && !noLoss) score -= 35f * levelWeight * closeness * wCaution;
                        else score += 20f * closeness * wAggro;
                    }
                }
            }
            if (myKing != null && myKing.IsAlive)
            {
                // Positions after this turn's moves: the duel risk reads where the
                // king and the enemies actually stand.
                var positions = new Dictionary<string, Position>(originalState.Pawns.Count);
                // Starts from pre-turn positions and overlays each move event's destination, so
                // sharing a tile is judged where pawns actually ended.
                foreach (var p in originalState.Pawns)
                    if (p.IsAlive) positions[p.Id] = p.Position;
                foreach (var evt in result.Events)
                    if (evt is MoveEvent mv) positions[mv.PawnId] = mv.To;
                // Pre-turn duel scores are used for the enemies, compared with the resolved king's
                // score.
                if (IsKingAtDuelRisk(myKing, positions, originalState, meId))
                    score -= 400f * wProtect * wCaution;

                // King exposure: enemy pawns within reach of the king, weighted by
                // closeness and by whether they would win the duel.
                var kingPos = s.GetKing(meId)?.Position ?? myKing.Position;
                foreach (var p in s.Pawns)
                {
                    if (!p.IsAlive || p.IsKing || !enemyIds.Contains(p.PlayerId)) continue;
                    int enemyMob = Math.Min(p.EffectiveMobility, 8);
                    int dist = p.Position.DistanceTo(kingPos);
                    if (dist > enemyMob) continue;
                    // For example, mobility 4 at distance 1 gives 1 + 3 × 0.35 = 2.05, so a
                    // winning enemy costs 220 × 2.05 before weights.
                    float closeness = 1f + Math.Min(5, enemyMob - dist) * 0.35f;
                    // A tie counts as an enemy win here, unlike the duel-aware block above, where
                    // ties are a separate, lighter case.
                    bool enemyWins = p.DuelScore >= myKing.DuelScore || p.HasEffect(StatusEffectType.WinAllDuels);
                    float baseline = enemyWins ? (config?.KingExposureWin ?? 220f) : (config?.KingExposureLose ?? 70f);
                    score -= baseline * closeness * wProtect * wCaution;
                }
            }

            return score;
        }

        /// <summary>Credits own summons one or two tiles from the king that stand
        /// in the path of an enemy pawn able to reach the king.</summary>
        private static float SummonBodyguardScore(
            GameState s, string meId, HashSet<string> enemyIds, float wProtect)
        {
            var king = s.GetKing(meId);
            if (king == null || !king.IsAlive) return 0f;
            float body = 0f;

            foreach (var sp in s.GetPlayerPawns(meId))
            {
                if (!sp.IsAlive || !sp.IsSummon) continue;
                int dS = sp.Position.DistanceTo(king.Position);
                // Only summons one or two tiles from the king can earn credit.
                if (dS < 1 || dS > 2) continue;

                foreach (var ek in enemyIds)
                foreach (var ep in s.GetPlayerPawns(ek))
                {
                    if (ep.IsKing || !ep.IsAlive) continue;
                    int dE = ep.Position.DistanceTo(king.Position);
                    if (dE > ep.EffectiveMobility + 2) continue;
                    // The summon counts as in the way if going through it is at most one tile
                    // longer than the direct route. For example, an enemy 4 from the king, with
                    // the summon 3 from the enemy and 2 from the king, gives 5 ≤ 5 and counts.
                    // Each summon–enemy pair is credited separately.
                    if (ep.Position.DistanceTo(sp.Position) + dS > dE + 1) continue;
                    body += (ep.DuelScore >= king.DuelScore ? 260f : 120f) * wProtect;
                }
            }
            return body;
        }

        /// <summary>Scores our own pending self-detonating spells that resolve at the
        /// caster's position: enemies inside the blast, closing in on the enemy king,
        /// and a penalty when an enemy that beats the caster can reach it.</summary>
        private static float BoomWalkerScore(
            GameState newState, string meId, HashSet<string> enemyIds,
            float wAggro, float wCaution)
        {
            float score = 0f;
            foreach (var pending in newState.PendingDelayedSpells)
            {
                if (OwnerOf(pending.CasterId) != meId) continue;
                var caster = newState.Pawns.FirstOrDefault(p => p.Id == pending.CasterId);
                if (caster == null || !caster.IsAlive) continue;
                var spell = caster.Spells.FirstOrDefault(sp => sp.Id == pending.SpellId);
                // Only spells that both resolve at the caster and kill it on impact are scored
                // here.
                if (spell == null || !spell.ResolvesAtCasterPosition
                    || !spell.KillsCasterOnImpact) continue;

                // For example, a 3×3 area gives radius 1, 5×5 gives 2 and 1×1 gives 0.
                int blastRadius = Math.Max(0, (Math.Max(spell.AreaWidth, spell.AreaHeight) - 1) / 2);
                float promptness = pending.TurnsRemaining <= 1 ? 1f
                    : pending.TurnsRemaining == 2 ? 0.7f : 0.45f;

                Pawn king = null;
                foreach (var enemyId in enemyIds)
                foreach (var target in newState.GetPlayerPawns(enemyId))
                {
                    if (!target.IsAlive) continue;
                    // When several enemies have a living king, the last one seen is used for the
                    // approach reward.
                    if (target.IsKing) king = target;
                    if (caster.Position.ChebyshevDistance(target.Position) <= blastRadius)
                        score += (target.IsKing ? 2500f : 450f) * promptness * wAggro;
                }

                // The approach reward applies only while the king is outside the blast. For
                // example, distance 6 earns (14 − 6) × 60 = 480, times wAggro.
                if (king != null && caster.Position.ChebyshevDistance(king.Position) > blastRadius)
                    score += Math.Max(0, 14 - caster.Position.DistanceTo(king.Position)) * 60f * wAggro;

                // Penalty when an enemy that beats the caster can reach it this turn.
                foreach (var enemyId in enemyIds)
                foreach (var threat in newState.GetPlayerPawns(enemyId))
                {
                    if (!threat.IsAlive || threat.IsKing) continue;
                    // Each living enemy non-king that can reach the caster and beats its duel
                    // score costs 700 × wCaution.
                    if (threat.Position.DistanceTo(caster.Position) <= threat.EffectiveMobility
                        && (threat.DuelScore > caster.DuelScore || threat.HasEffect(StatusEffectType.WinAllDuels)))
                        score -= 700f * wCaution;
                }
            }
            return score;
        }

        /// <summary>
        /// Returns the text before the first underscore, or the whole id if there is none. This
        /// matches player ids only for ids shaped "&lt;owner&gt;_&lt;template&gt;".
        /// </summary>
        private static string OwnerOf(string pawnId)
        {
            if (string.IsNullOrEmpty(pawnId)) return string.Empty;
            int underscore = pawnId.IndexOf('_');
            return underscore < 0 ? pawnId : pawnId.Substring(0, underscore);
        }

        private static bool IsKingAtDuelRisk(
            Pawn myKing, Dictionary<string, Position> positions, GameState originalState, string meId)
        {
            // The king's end tile comes from the positions map when it moved, else its current
            // position.
            var nextPosition = positions.TryGetValue(myKing.Id, out var p0) ? p0 : myKing.Position;
            foreach (var p in originalState.Pawns)
            {
                if (p.PlayerId == meId || !p.IsAlive || p.IsKing) continue;
                var nextEnemyPosition = positions.TryGetValue(p.Id, out var pe) ? pe : p.Position;
                // Risk means ending on the same tile as a living enemy non-king whose pre-turn
                // duel score is at least the king's.
                if (nextPosition == nextEnemyPosition && p.DuelScore >= myKing.DuelScore) return true;
            }
            return false;
        }

        /// <summary>
        /// Odometer increment with the last index fastest. Returns false once every digit wraps to
        /// zero. For example, counts {2,3} go (0,0), (0,1), (0,2), (1,0), … up to (1,2), then
        /// return false.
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

        /// <summary>
        /// Makes a new list of new GameAction objects, so MaybeForgetAPawn can trim a copy without
        /// touching stored candidates.
        /// </summary>
        private static PlayerActions ClonePlayerActions(PlayerActions src)
        {
            var pa = new PlayerActions { PlayerId = src.PlayerId };
            foreach (var a in src.Actions)
            {
                pa.Actions.Add(new GameAction
                {
                    Type = a.Type,
                    PawnId = a.PawnId,
                    TargetPosition = a.TargetPosition,
                    SpellId = a.SpellId,
                    TargetPawnId = a.TargetPawnId
                });
            }
            return pa;
        }

        /// <summary>
        /// Memo key based on the identity of the action objects plus a copy of their target
        /// positions. Value-equal actions from different objects do not match, which only costs a
        /// memo miss.
        /// </summary>
        private sealed class CandidateKey : IEquatable<CandidateKey>
        {
            private readonly GameAction[] _actions;
            private readonly Position[] _targets;
            private readonly int _hash;

            public CandidateKey(List<GameAction> actions)
            {
                _actions = actions.ToArray();
                _targets = new Position[_actions.Length];
                int hash = _actions.Length;
                for (int i = 0; i < _actions.Length; i++)
                {
                    _targets[i] = _actions[i].TargetPosition;
                    // The hash combines reference hashes with target hashes, matching the
                    // reference-and-target test in Equals.
                    hash = unchecked(hash * 31 + RuntimeHelpers.GetHashCode(_actions[i]));
                    hash = unchecked(hash * 31 + _targets[i].GetHashCode());
                }
                _hash = hash;
            }

            public bool Equals(CandidateKey other)
            {
                if (other == null || other._actions.Length != _actions.Length) return false;
                for (int i = 0; i < _actions.Length; i++)
                {
                    if (!ReferenceEquals(_actions[i], other._actions[i]) || _targets[i] != other._targets[i])
                        return false;
                }
                return true;
            }

            public override bool Equals(object obj) => Equals(obj as CandidateKey);

            public override int GetHashCode() => _hash;
        }

        /// <summary>
        /// Invalid marks a rejected candidate. Evaluations, Added, Score and EarlyExit let a repeat
        /// replay the original outcome without resolving again.
        /// </summary>
        private struct CandidateMemo
        {
            public bool Invalid;
            public int Evaluations;
            public bool Added;
            public float Score;
            public bool EarlyExit;
        }

        private struct ScoredCandidate
        {
            public PlayerActions Actions;
            public float Score;
        }

        private static float BlindImpactRisk(
            GameState newState, GameState originalState, string meId, HashSet<string> enemyIds, bool stationaryPenalty = true)
        {
            float risk = 0f;

            // blind (untargeted) pending spells cast by enemies
            foreach (var pending in originalState.PendingDelayedSpells)
            {
                // Only blind spells are considered, meaning a negative target coordinate, and only
                // those with a known caster position.
                if (pending.TargetPosition.X >= 0 && pending.TargetPosition.Y >= 0) continue;
                if (pending.CasterPosition.X < 0 || pending.CasterPosition.Y < 0) continue;

                string ownerId = OwnerOf(pending.CasterId);
                if (!enemyIds.Contains(ownerId)) continue;

                // The spell is looked up on the caster as it stood before the turn. A missing
                // caster or spell skips the entry.
                var origCaster = OrigPawn(originalState, pending.CasterId);
                var spell = origCaster?.Spells.FirstOrDefault(s => s.Id == pending.SpellId);
                if (spell == null) continue;

                int range = Math.Max(0, spell.Range);
                int payloadHalf = Math.Max(0, (Math.Max(spell.AreaWidth, spell.AreaHeight) - 1) / 2);
                int radius = range + payloadHalf;
                if (radius <= 0) continue;

                // 2r² + 2r + 1 is the number of tiles within Manhattan distance r. For example,
                // range 3 gives 25, so a 3×3 payload gives 9/25 = 0.36. The result is clamped to
                // [0.03, 1].
                float diamondArea = 2f * range * range + 2f * range + 1f;
                float hitChance = Math.Clamp(Math.Max(1f, spell.AreaWidth * spell.AreaHeight) / diamondArea, 0.03f, 1f);
                bool instant = pending.TurnsRemaining <= 1;
                // Spells landing this turn weigh 1, those two turns out 0.5 and later ones 0.25.
                float timePressure = pending.TurnsRemaining switch { <= 1 => 1f, 2 => 0.5f, _ => 0.25f };

                foreach (var targetPawn in newState.GetPlayerPawns(meId))
                {
                    // Own pawns within range plus half the payload of the caster's recorded
                    // position are exposed.
                    if (targetPawn.Position.DistanceTo(pending.CasterPosition) > radius) continue;

                    float localHitChance = hitChance;
                    // The stationary floor of 0.9 applies only when the spell lands this turn and
                    // the pawn ends where it started.
                    if (stationaryPenalty && instant)
                    {
                        var originalTarget = OrigPawn(originalState, targetPawn.Id);
                        if (originalTarget != null && originalTarget.Position.Equals(targetPawn.Position))
                        {
                            // A pawn that did not move is the easiest blind target.
                            localHitChance = Math.Max(localHitChance, BlindStationaryHitChance);
                        }
                    }

                    // For example, a non-king pawn with chance 0.36 landing this turn adds 700 ×
                    // 0.36 = 252 risk. A king is weighted 4000.
                    risk += (targetPawn.IsKing ? 4000f : 700f) * localHitChance * timePressure;
                }
            }

            return risk;
        }
        private bool LethalSurvivesKingEscapes(
            GameState state, PlayerActions candidate, string botPlayerId, string opponentPlayerId,
            Dictionary<string, PlayerActions> otherPlayersActions, ref int evaluationCount)
        {
            var opponentKing = state.GetKing(opponentPlayerId);
            // If the opponent king is already dead or missing, the candidate stays lethal.
            if (opponentKing == null || !opponentKing.IsAlive) return true;

            int mob = Math.Max(1, opponentKing.EffectiveMobility);
            // Tries every tile within the king's effective mobility in Manhattan distance, at
            // least 1. Only board validity, pits and pre-turn occupancy are checked, not path
            // reachability.
            for (int dx = -mob; dx <= mob; dx++)
            {
                int maxDy = mob - Math.Abs(dx);
                for (int dy = -maxDy; dy <= maxDy; dy++)
                {
                    if (dx == 0 && dy == 0) continue;
                    var escapeTile = new Position(opponentKing.Position.X + dx, opponentKing.Position.Y + dy);
                    if (!state.IsValidPosition(escapeTile)) continue;
                    if (state.Map != null && state.Map.GetTile(escapeTile) == TileType.Pit) continue;
                    if (state.Pawns.Any(p => p.IsAlive && p.Position == escapeTile)) continue;

                    // Each escape line gives the opponent a single king move and no other orders.
                    var escapeMove = new PlayerActions
                    {
                        PlayerId = opponentPlayerId,
                        Actions = new List<GameAction>
                        {
                            new GameAction
                            {
                                Type = ActionType.Move,
                                PawnId = opponentKing.Id,
                                TargetPosition = escapeTile
                            }
                        }
                    };

                    var allActions = new List<PlayerActions>();
                    foreach (var p in state.Players)
                    {
                        if (p.IsEliminated) continue;
                        if (p.Id == botPlayerId) allActions.Add(candidate);
                        else if (p.Id == opponentPlayerId) allActions.Add(escapeMove);
                        else if (otherPlayersActions.TryGetValue(p.Id, out var a)) allActions.Add(a);
                    }

                    try
                    {
                        var result = _turnResolver.Resolve(state, allActions);
                        evaluationCount++;
                        var remainingOppKing = result.NewState.GetKing(opponentPlayerId);
                        var myKing = result.NewState.GetKing(botPlayerId);
                        bool oppKingDead = remainingOppKing == null || !remainingOppKing.IsAlive;
                        bool myKingDead = myKing == null || !myKing.IsAlive;
                        // The first escape that keeps the opponent king alive, or that costs the
                        // bot its own king, ends the check.
                        if (!oppKingDead || myKingDead)
                            return false; // this escape saves the king
                    }
                    catch
                    {
                        // An escape that cannot be resolved counts as saving the king, so the
                        // candidate stays in the normal search.
                        return false; // unresolvable escape — fall back to full scoring
                    }
                }
            }

            return true; // every sampled escape still loses the king
        }
        private static bool TileInEnemyLethalReach(GameState state, Position tile, Pawn king,
            HashSet<string> enemyIds)
        {
            foreach (var p in state.Pawns)
            {
                if (!p.IsAlive || p.IsKing || !enemyIds.Contains(p.PlayerId)) continue;
                // A threat is a living enemy non-king that ties or beats the king's duel score, or
                // that wins all duels.
                if (p.DuelScore >= king.DuelScore || p.HasEffect(StatusEffectType.WinAllDuels))
                {
                    // Reach is mobility plus one tile, the same margin used for king danger in
                    // ScoreForPlayer.
                    if (p.Position.DistanceTo(tile) <= p.EffectiveMobility + 1)
                        return true;
                }
            }
            return false;
        }
        private static float DaggerHunterScore(GameState newState, string meId, HashSet<string> enemyIds,
            float wAggro)
        {
            float score = 0f;

            // Uses the first living enemy king found. With none, the whole term is 0.
            Pawn enemyKing = null;
            foreach (var ek in enemyIds)
            {
                var king = newState.GetKing(ek);
                if (king != null && king.IsAlive)
                {
                    enemyKing = king;
                    break;
                }
            }
            if (enemyKing == null) return 0f;

            int enemyKingScore = DuelCalc.GetEffectiveDuelScore(enemyKing);

            foreach (var p in newState.GetPlayerPawns(meId))
            {
                // Only Gold pawns holding a passive spell with DuelBonusOnEnergySteal are scored.
                if (!p.IsAlive || p.Level != EvolutionLevel.Gold) continue;
                if (!p.AvailableSpells.Any(sp => sp.IsPassive && sp.DuelBonusOnEnergySteal)) continue;

                if (DuelCalc.GetEffectiveDuelScore(p) > enemyKingScore)
                {
                    int distToKing = p.Position.DistanceTo(enemyKing.Position);
                    // A pawn that already beats the king is pulled toward it. For example,
                    // distance 4 earns (16 − 4) × 110 = 1320, times wAggro.
                    score += Math.Max(0, 16 - distToKing) * 110f * wAggro;
                }
                else
                {
                    bool adjacentToEnemyHolders = false;
                    foreach (var ek in enemyIds)
                    {
                        var owner = newState.GetPlayer(ek);
                        if (owner == null || owner.Energy <= 0) continue;
                        foreach (var e in newState.GetPlayerPawns(ek))
                        {
                            if (!e.IsAlive) continue;
                            // Otherwise, it earns 700 when touching any living pawn of an enemy
                            // who has positive energy. Chebyshev distance 1 counts diagonals.
                            if (p.Position.ChebyshevDistance(e.Position) <= 1)
                            {
                                adjacentToEnemyHolders = true;
                                break;
                            }
                        }
                        if (adjacentToEnemyHolders) break;
                    }

                    if (adjacentToEnemyHolders)
                        score += 700f * wAggro;
                }
            }

            return score;
        }

        private static float PlanPositionScore(GameState newState, string meId, HashSet<string> enemyIds,
            BotPlan plan, float wAggro, float wProtect, bool duelAware = false)
        {
            float score = 0f;
            var myPawns = new List<Pawn>();
            // Only living non-king own pawns take part. Without any, the function returns 0.
            foreach (var p in newState.Pawns)
                if (p.PlayerId == meId && p.IsAlive && !p.IsKing) myPawns.Add(p);

            if (myPawns.Count == 0) return 0f;

            Pawn enemyKing = null;
            foreach (var ek in enemyIds)
            {
                enemyKing = newState.GetKing(ek);
                if (enemyKing != null && enemyKing.IsAlive) break;
                enemyKing = null;
            }

            var myKing = newState.GetKing(meId);
            var enemyPawnsList = new List<System.Collections.Generic.List<Pawn>>(enemyIds.Count);
            foreach (var ek in enemyIds)
            {
                var foes = new List<Pawn>();
                foreach (var p in newState.Pawns)
                    if (p.PlayerId == ek && p.IsAlive) foes.Add(p);
                enemyPawnsList.Add(foes);
            }

            // Reward own pawns within two tiles of enemy pawns.
            foreach (var mine in myPawns)
            {
                foreach (var foes in enemyPawnsList)
                {
                    foreach (var foe in foes)
                    {
                        int d = mine.Position.DistanceTo(foe.Position);
                        // For example, distance 0 earns 30, 1 earns 20 and 2 earns 10, per pair,
                        // times wAggro.
                        if (d <= 2)
                        {
                            // Duel-aware: only kings and enemies this pawn outdraws pull it in.
                            if (!duelAware || foe.IsKing || foe.DuelScore < mine.DuelScore)
                                score += (3 - d) * 10f * wAggro;
                        }
                    }
                }
            }

            switch (plan)
            {
                case BotPlan.RushKing:
                    if (enemyKing != null)
                    {
                        foreach (var mine in myPawns)
                        {
                            int d = mine.Position.DistanceTo(enemyKing.Position);
                            score += Math.Max(0, 20 - d) * 25f * wAggro;
                        }
                    }
                    break;
                case BotPlan.ProtectKing:
                    if (myKing != null && myKing.IsAlive)
                    {
                        foreach (var mine in myPawns)
                        {
                            int d = mine.Position.DistanceTo(myKing.Position);
                            // Pawns 1 to 3 tiles from the king earn 120. Others earn (8 − d) × 15
                            // with a floor of 0, so distance 0 also earns 120 and distance 5 earns
                            // 45.
                            score += (d >= 1 && d <= 3 ? 120f : Math.Max(0, 8 - d) * 15f) * wProtect;
                        }
                    }
                    break;
                case BotPlan.GroupPush:
                    // Math.Round defaults to banker's rounding, so a mean of 2.5 gives 2.
                    int cx = (int)Math.Round(myPawns.Average(p => p.Position.X));
                    int cy = (int)Math.Round(myPawns.Average(p => p.Position.Y));
                    var centre = new Position(cx, cy);

                    float spread = (float)myPawns.Sum(p => p.Position.DistanceTo(centre)) / myPawns.Count;
                    // For example, pawns at (0,0), (2,0) and (4,0) have centre (2,0) and spread
                    // 4/3. That gives (8 − 1.33) × 60 ≈ 400, with no personality weight.
                    score += Math.Max(0f, 8f - spread) * 60f;

                    if (enemyKing != null)
                    {
                        int dist = centre.DistanceTo(enemyKing.Position);
                        score += Math.Max(0, 20 - dist) * 12f * wAggro;
                    }
                    break;
                case BotPlan.FarmEnergy:
                    foreach (var mine in myPawns)
                    {
                        if (newState.EnergyPickups.Count == 0) continue;
                        // Each pawn earns (12 − distance to the nearest pickup) × 20, floored at
                        // 0. Pickups, not map tiles, are used here.
                        int dMin = newState.EnergyPickups.Min(e => mine.Position.DistanceTo(e.Position));
                        score += Math.Max(0, 12 - dMin) * 20f;
                    }
                    break;
                case BotPlan.EvolveCarry:
                    if (myKing != null && myKing.IsAlive)
                    {
                        foreach (var mine in myPawns)
                        {
                            int d = mine.Position.DistanceTo(myKing.Position);
                            score += Math.Max(0, 10 - d) * 8f;
                        }
                    }
                    break;
            }

            return score;
        }

        private float OpeningBonus(GameState state, PlayerActions candidate, string botPlayerId, string opponentPlayerId)
        {
            int turn = state.TurnNumber;
            // Opening shaping only covers turns 0 to 3, and an empty candidate earns nothing.
            if (turn > 3 || candidate.Actions.Count == 0) return 0f;

            float bonus = 0f;
            var king = state.GetKing(opponentPlayerId);
            foreach (var action in candidate.Actions)
            {
                // Only actions whose PawnId is one of the bot's own pawns are considered. The
                // bonus is chosen by the template part of that id.
                var pawn = state.Pawns.FirstOrDefault(p => p.Id == action.PawnId);
                if (pawn == null || pawn.PlayerId != botPlayerId) continue;
                string templateId = TemplateIdOf(pawn.Id);

                switch (templateId)
                {
                    case "gobgg":
                        if (action.Type == ActionType.CastSpell && action.SpellId == "dig")
                        {
                            var move = candidate.Actions.FirstOrDefault(a => a.Type == ActionType.Move && a.PawnId == pawn.Id);
                            // The cast is judged from the tile the pawn moves to in the same
                            // candidate, or from its current tile if it stays.
                            var origin = move?.HasTargetPosition == true ? move.TargetPosition : pawn.Position;
                            if (IsEnergyTile(state, origin)) bonus += 4000f;
                        }
                        break;
                    case "jeel":
                        if (action.Type == ActionType.CastSpell && action.SpellId == "crystal") bonus += 900f;
                        break;
                    case "wakz":
                        if (action.Type == ActionType.CastSpell && action.SpellId == "arrow")
                        {
                            double roll = _openingRoll;
                            bool hitsKing = king != null && king.IsAlive && action.TargetPosition == king.Position;
                            bool hitsPawn = state.Pawns.Any(p => p.IsAlive && p.PlayerId == opponentPlayerId
                                && !p.IsKing && p.Position == action.TargetPosition);
                            bool contestsOrb = state.EnergyPickups.Any(e => e.Position == action.TargetPosition)
                                || (state.Map?.GetTile(action.TargetPosition) == TileType.Energy);
                            // The branches are tried in order against one roll. For example, with
                            // roll 0.7 and the arrow aimed at the king, the first branch fails and
                            // the second needs a non-king pawn. The result is 1200 if the tile
                            // holds energy, else 800.
                            if (roll < 0.66 && hitsKing) bonus += 2400f;
                            else if (roll < 0.76 && hitsPawn) bonus += 1600f;
                            else if (contestsOrb) bonus += 1200f;
                            else if (hitsKing) bonus += 800f;
                        }
                        // An evolve whose target has this same template is penalised.
                        if (action.Type == ActionType.Evolve && TemplateIdOf(action.TargetPawnId ?? string.Empty) == "wakz") bonus -= 1500f;
                        break;
                    case "narkuss":
                        if (action.Type == ActionType.Evolve && TemplateIdOf(action.TargetPawnId ?? string.Empty) == "narkuss") bonus += 1700f;
                        if (action.Type == ActionType.CastSpell && action.SpellId == "banana") bonus += 600f;
                        break;
                    case "kyria":
                        if (action.Type == ActionType.CastSpell && (action.SpellId == "kyria_minou" || action.SpellId == "kyria_toutou"))
                        {
                            bonus += 1400f;
                            if (IsEnergyTile(state, action.TargetPosition)) bonus += 2600f;
                        }
                        if (action.Type == ActionType.Move && IsEnergyTile(state, action.TargetPosition)) bonus += 900f;
                        break;
                    case "shark":
                        if (action.Type == ActionType.Evolve && TemplateIdOf(action.TargetPawnId ?? string.Empty) == "shark") bonus += 900f;
                        break;
                }
            }

            // The opening shaping shrinks as the turns go by.
            float decay = turn switch
            {
                0 => 1f,
                1 => 0.8f,
                2 => 0.45f,
                _ => 0.2f
            };
            // For example, turn 2 keeps 45% of the bonus, and turn 3 keeps 20%.
            return bonus * decay;
        }

        private static bool IsEnergyTile(GameState state, Position pos)
        {
            // Negative coordinates, such as the automatic revive target, are never energy tiles.
            if (pos.X < 0 || pos.Y < 0) return false;
            if (state.Map != null && state.Map.GetTile(pos) == TileType.Energy) return true;
            return state.EnergyPickups.Any(e => e.Position == pos);
        }

        // Pawn ids are "<owner>_<template>".
        internal static string TemplateIdOf(string pawnId)
        {
            // Returns everything after the first underscore. With no underscore, or a trailing
            // one, the whole id is returned. For example, "a_b_c" gives "b_c".
            if (string.IsNullOrEmpty(pawnId)) return string.Empty;
            int underscore = pawnId.IndexOf('_');
            return underscore < 0 || underscore + 1 >= pawnId.Length ? pawnId : pawnId.Substring(underscore + 1);
        }

        private static HashSet<Position> BuildEnemyThreatTiles(GameState state, string ownerId, PlayerActions opponentActions)
        {
            // Gathers each living enemy's tile, its move tiles, every tile within its largest
            // range among spells that move the caster, and the predicted opponent move targets.
            // Used only for smart aiming.
            var set = new HashSet<Position>();
            foreach (var p in state.Pawns)
            {
                if (!p.IsAlive || !state.AreEnemies(p.PlayerId, ownerId)) continue;
                set.Add(p.Position);

                foreach (var t in PathFinder.GetMoveTiles(state, p)) set.Add(t);

                int maxCastRange = 0;
                foreach (var s in p.AvailableSpells)
                    if (s.CasterMovesToTarget) maxCastRange = Math.Max(maxCastRange, s.Range);

                for (int dx = -maxCastRange; dx <= maxCastRange; dx++)
                {
                    int maxDy = maxCastRange - Math.Abs(dx);
                    for (int dy = -maxDy; dy <= maxDy; dy++)
                    {
                        var t = new Position(p.Position.X + dx, p.Position.Y + dy);
                        if (state.IsValidPosition(t)) set.Add(t);
                    }
                }
            }

            if (opponentActions != null)
            {
                foreach (var a in opponentActions.Actions)
                    if (a.Type == ActionType.Move) set.Add(a.TargetPosition);
            }

            return set;
        }

        private List<List<GameAction>> GeneratePawnOptions(GameState state, Pawn pawn, string ownerId, PlayerActions opponentActions, int maxMoves, int maxTargets)
        {
            // Option 0 is always the empty list, an idle pawn, so every option list has at least
            // one entry.
            var result = new List<List<GameAction>> { new List<GameAction>() };

            var moveTiles = PathFinder.GetMoveTiles(state, pawn);
            var sortedTiles = moveTiles.ToList();

            var enemyPositions = new List<Position>();
            foreach (var p in state.Pawns)
            {
                if (p.IsAlive && state.AreEnemies(p.PlayerId, ownerId))
                    enemyPositions.Add(p.Position);
            }

            // Move tiles are ordered by distance to the nearest enemy, with ties broken by X then
            // Y, so truncation keeps the tiles closest to the fight.
            if (enemyPositions.Count > 0)
            {
                var minDist = new Dictionary<Position, int>(sortedTiles.Count);
                foreach (var t in sortedTiles)
                {
                    int best = int.MaxValue;
                    foreach (var ep in enemyPositions)
                    {
                        int d = t.DistanceTo(ep);
                        if (d < best) best = d;
                    }
                    minDist[t] = best;
                }
                sortedTiles.Sort((a, b) =>
                {
                    int da = minDist[a];
                    int db = minDist[b];
                    if (da == db) return ComparePositions(a, b);
                    return da.CompareTo(db);
                });
            }

            // Energy tiles are gathered from the full move set, before truncation.
            var energySpawnMoves = new List<Position>();
            foreach (var t in moveTiles)
            {
                if (state.EnergyPickups.Exists(ep => ep.Position == t) || (state.Map != null && state.Map.GetTile(t) == TileType.Energy))
                    energySpawnMoves.Add(t);
            }

            // For example, 20 tiles with maxMoves 6 and two far energy tiles keep 8 tiles.
            if (sortedTiles.Count > maxMoves)
            {
                var limited = new List<Position>(sortedTiles.Take(maxMoves));
                foreach (var pt in energySpawnMoves)
                {
                    if (!limited.Contains(pt)) limited.Add(pt);
                }
                sortedTiles = limited;
            }

            // A king that can reach an enemy king's tile always keeps that move, even past the
            // cap.
            if (pawn.IsKing)
            {
                foreach (var enemyPawn in state.Pawns)
                {
                    if (enemyPawn.IsKing && enemyPawn.IsAlive && state.AreEnemies(enemyPawn.PlayerId, ownerId) && moveTiles.Contains(enemyPawn.Position))
                    {
                        if (!sortedTiles.Contains(enemyPawn.Position))
                            sortedTiles.Add(enemyPawn.Position);
                    }
                }
            }

            Position? opponentKingHint = null;
            foreach (var p in state.Pawns)
            {
                if (p.IsAlive && p.IsKing && state.AreEnemies(p.PlayerId, ownerId))
                {
                    opponentKingHint = p.Position;
                    break;
                }
            }

            var smartThreatTiles = BuildEnemyThreatTiles(state, ownerId, opponentActions);

            // Spell targets aim at current enemy tiles plus the tiles the predicted opponent moves
            // to.
            var threatTiles = new HashSet<Position>(enemyPositions);
            if (opponentActions != null)
            {
                foreach (var a in opponentActions.Actions)
                {
                    if (a.Type == ActionType.Move)
                        threatTiles.Add(a.TargetPosition);
                }
            }

            var moveOptions = new List<Position> { pawn.Position };
            moveOptions.AddRange(sortedTiles);

            int energyAmount = state.Players.FirstOrDefault(p => p.Id == ownerId)?.Energy ?? 0;
            bool canEvolve = false;
            // Kings, summons, Gold pawns and pawns with a spell that evolves on cast never get an
            // evolve option. A negative cost also blocks evolution.
            if (!pawn.IsKing && !pawn.IsSummon && pawn.Level < EvolutionLevel.Gold &&
                !pawn.Spells.Any(s => s.EvolvesOnCast))
            {
                int evolveCost = pawn.Level == EvolutionLevel.Bronze ? pawn.EvolutionCostSilver : pawn.EvolutionCostGold;
                canEvolve = evolveCost >= 0 && energyAmount >= evolveCost;
                // With EvolvePlan, skip evolutions whose plan value is not positive.
                if (canEvolve && _config.EvolvePlan)
                {
                    string template = TemplateIdOf(pawn.Id);
                    float evolveValue = BotDraftBrain.EvolveValue(template,
                        pawn.Level == EvolutionLevel.Bronze
                            ? EvolutionLevel.Silver : EvolutionLevel.Gold);
                    // Same scaling as in ScoreForPlayer, so a zero scale removes this template's
                    // evolve option off the DaggerHunt plan.
                    if (template == "tioo" && _plan != BotPlan.DaggerHunt)
                        evolveValue *= _config.TiooOffPlanEvolveScale;
                    if (evolveValue <= 0f)
                        canEvolve = false;
                }
            }

            var targetPawns = new List<Pawn>();
            if (pawn.CanResurrectNow)
            {
                // Revive targets are dead own pawns that are neither kings nor summons, and only
                // those whose respawn cost the player can pay.
                var dead = state.Pawns.Where(p => p.PlayerId == ownerId && !p.IsAlive && !p.IsKing && !p.IsSummon);
                foreach (var dp in dead)
                {
                    if (energyAmount >= dp.RespawnCost)
                        targetPawns.Add(dp);
                }
            }

            // A silenced or stunned pawn gets no spell options, only moves, evolves and revives.
            var activeSpells = (pawn.HasEffect(StatusEffectType.Silence) || pawn.HasEffect(StatusEffectType.Stun))
                ? new List<Spell>()
                : pawn.AvailableSpells.Where(s => !s.IsPassive).ToList();

            // Every spell, evolve and revive option is generated from each end tile, combined with
            // that move. For example, staying plus 7 tiles, 2 spells with 3 targets each and an
            // evolve give 1 + 7 + 8 × 6 + 8 = 64 options.
            foreach (var toPos in moveOptions)
            {
                bool isActualMove = toPos != pawn.Position;
                var moveAction = isActualMove ? new GameAction
                {
                    Type = ActionType.Move,
                    PawnId = pawn.Id,
                    TargetPosition = toPos
                } : null;

                if (isActualMove)
                {
                    result.Add(new List<GameAction> { moveAction });
                }

                foreach (var spell in activeSpells)
                {
                    var targets = GetSpellTargets(toPos, spell, state, threatTiles, maxTargets, opponentKingHint,
                        _config.SmartAiming ? smartThreatTiles : null, _config.SmartAiming);
                    foreach (var t in targets)
                    {
                        var combo = new List<GameAction>();
                        if (moveAction != null) combo.Add(moveAction);
                        combo.Add(new GameAction
                        {
                            Type = ActionType.CastSpell,
                            PawnId = pawn.Id,
                            SpellId = spell.Id,
                            TargetPosition = t
                        });
                        result.Add(combo);
                    }
                }

                if (canEvolve)
                {
                    var combo = new List<GameAction>();
                    if (moveAction != null) combo.Add(moveAction);
                    combo.Add(new GameAction
                    {
                        Type = ActionType.Evolve,
                        PawnId = pawn.Id,
                        TargetPawnId = pawn.Id
                    });
                    result.Add(combo);
                }

                var resTargets = new List<Position>();
                if (targetPawns.Count > 0)
                {
                    if (_config.ReviveTiles != ReviveTileMode.Off)
                    {
                        resTargets.AddRange(GetResurrectSpawnTiles(state, toPos, ownerId,
                            enemyHeldOnly: _config.ReviveTiles == ReviveTileMode.ResolverOrEnemyTile));
                    }
                    // Every mode except EveryTile puts the automatic target first. EveryTile adds
                    // it only when no adjacent tile qualifies, and Off adds only that automatic
                    // target.
                    if (_config.ReviveTiles != ReviveTileMode.EveryTile || resTargets.Count == 0)
                        resTargets.Insert(0, new Position(-1, -1)); // "auto" — the resolver chooses
                }

                foreach (var deadPawn in targetPawns)
                {
                    foreach (var respT in resTargets)
                    {
                        var combo = new List<GameAction>();
                        if (moveAction != null) combo.Add(moveAction);
                        combo.Add(new GameAction
                        {
                            Type = ActionType.Resurrect,
                            PawnId = pawn.Id,
                            TargetPawnId = deadPawn.Id,
                            TargetPosition = respT
                        });
                        result.Add(combo);
                    }
                }
            }

            return result;
        }

        private static List<Position> GetResurrectSpawnTiles(GameState state, Position reviverPos, string ownerId,
            bool enemyHeldOnly = false)
        {
            // Tries the four orthogonal neighbours that lie on the board and hold no own pawn.
            // With enemyHeldOnly, the tile must also hold some pawn, which can only belong to
            // another player.
            var candidates = new List<Position>();
            var adjOffsets = new[] {
                new Position(0, 1), new Position(0, -1),
                new Position(1, 0), new Position(-1, 0)
            };

            foreach (var offset in adjOffsets)
            {
                var targetPos = reviverPos + offset;
                if (state.IsValidPosition(targetPos))
                {
                    var pawnsOnTile = state.GetPawnsAt(targetPos).ToList();
                    bool hasOwnPawn = pawnsOnTile.Any(p => p.PlayerId == ownerId);
                    if (!hasOwnPawn && (!enemyHeldOnly || pawnsOnTile.Count > 0))
                        candidates.Add(targetPos);
                }
            }

            return candidates;
        }

        private static List<Position> GetSpellTargets(Position casterPos, Spell spell, GameState state, HashSet<Position> targetPositions, int maxTargets, Position? enemyKingPos = null, HashSet<Position> enemyThreatTiles = null, bool smartAiming = true)
        {
            var candidates = new List<Position>();

            // Self-targeted spells have exactly one target, the caster's own tile after any move.
            if (spell.SelfTarget)
            {
                candidates.Add(casterPos);
                return candidates;
            }

            if (spell.Type == SpellType.Summon)
            {
                var validTiles = new List<Position>();
                int maxR = Math.Max(0, spell.Range);
                for (int dx = -maxR; dx <= maxR; dx++)
                {
                    int rem = maxR - Math.Abs(dx);
                    for (int dy = -rem; dy <= rem; dy++)
                    {
                        int manhattan = Math.Abs(dx) + Math.Abs(dy);
                        // Summon tiles must be empty and lie between MinRange and Range in
                        // Manhattan distance.
                        if (manhattan >= spell.MinRange && manhattan <= maxR)
                        {
                            var pos = new Position(casterPos.X + dx, casterPos.Y + dy);
                            if (state.IsValidPosition(pos) && state.GetPawnAt(pos) == null)
                                validTiles.Add(pos);
                        }
                    }
                }

                var spotKey = new Dictionary<Position, (bool energy, int dist)>(validTiles.Count);
                foreach (var tile in validTiles)
                {
                    int dMin = 0;
                    if (targetPositions.Count > 0)
                    {
                        dMin = int.MaxValue;
                        foreach (var t in targetPositions)
                        {
                            int d = tile.DistanceTo(t);
                            if (d < dMin) dMin = d;
                        }
                    }
                    spotKey[tile] = (IsEnergyTile(state, tile), dMin);
                }
                // Energy tiles come first, then tiles nearest to a target position, then X and Y.
                // With no target positions, every distance is 0.
                validTiles.Sort((a, b) =>
                {
                    var ka = spotKey[a];
                    var kb = spotKey[b];
                    bool energyA = ka.energy;
                    bool energyB = kb.energy;
                    if (energyA != energyB)
                        return energyB.CompareTo(energyA);
                    int da = ka.dist;
                    int db = kb.dist;
                    return da == db ? ComparePositions(a, b) : da.CompareTo(db);
                });
                if (validTiles.Count <= maxTargets) return validTiles;
                return validTiles.Take(maxTargets).ToList();
            }

            var possibleTargets = new HashSet<Position>(targetPositions);
            // Area spells and spells that exclude their centre may also aim at the four neighbours
            // of each target, so a target can fall inside the area.
            if (spell.ExcludeCenterFromAoE || spell.AreaWidth > 1 || spell.AreaHeight > 1)
            {
                foreach (var t in targetPositions)
                {
                    possibleTargets.Add(new Position(t.X + 1, t.Y));
                    possibleTargets.Add(new Position(t.X - 1, t.Y));
                    possibleTargets.Add(new Position(t.X, t.Y + 1));
                    possibleTargets.Add(new Position(t.X, t.Y - 1));
                }
            }

            if (spell.Shape == SpellShape.Line || spell.Shape == SpellShape.Cone)
            {
                // Lines and cones also try the four cardinal tiles at every distance in range, up
                // to 64.
                for (int d = spell.MinRange; d <= spell.Range && d <= 64; d++)
                {
                    possibleTargets.Add(new Position(casterPos.X + d, casterPos.Y));
                    possibleTargets.Add(new Position(casterPos.X - d, casterPos.Y));
                    possibleTargets.Add(new Position(casterPos.X, casterPos.Y + d));
                    possibleTargets.Add(new Position(casterPos.X, casterPos.Y - d));
                }
            }

            foreach (var t in possibleTargets)
            {
                int dist = casterPos.DistanceTo(t);
                if (dist < spell.MinRange || dist > spell.Range) continue;
                // Off-board or invalid tiles are kept only for spells allowed to target
                // non-walkable tiles.
                if (!spell.CanTargetNonWalkable && !state.IsValidPosition(t)) continue;
                candidates.Add(t);
            }

            if (smartAiming && (spell.Type == SpellType.Aoe || spell.Type == SpellType.Control))
            {
                if (candidates.Count > 0)
                {
                    var killers = new List<(Position pos, int cov, bool hitsEnemy, bool covKing, int dist)>();
                    var harass = new List<(Position pos, int dist)>();
                    foreach (var c in candidates)
                    {
                        int cov = 0;
                        bool hitsEnemy = false, covKing = false;
                        foreach (var a in SpellExecutor.GetAffectedTiles(spell, casterPos, c))
                        {
                            // Coverage counts affected tiles that hold a target position or, when
                            // provided, a threat tile. hitsEnemy is set only by real target
                            // positions.
                            bool en = targetPositions.Contains(a);
                            bool th = enemyThreatTiles != null && enemyThreatTiles.Contains(a);
                            if (en || th)
                            {
                                cov++;
                                if (en) hitsEnemy = true;
                                if (enemyKingPos.HasValue && a == enemyKingPos.Value) covKing = true;
                            }
                        }
                        int dist = enemyKingPos.HasValue ? c.DistanceTo(enemyKingPos.Value) : int.MaxValue;
                        if (cov > 0)
                            killers.Add((c, cov, hitsEnemy, covKing, dist));
                        else
                            harass.Add((c, dist));
                    }

                    if (killers.Count > 0)
                    {
                        killers.Sort((a, b) =>
                        {
                            // Ranked by hitting a real target, then covering the enemy king, then
                            // coverage, then closeness to the caster, then X and Y.
                            if (a.hitsEnemy != b.hitsEnemy) return b.hitsEnemy.CompareTo(a.hitsEnemy);
                            if (a.covKing != b.covKing) return b.covKing.CompareTo(a.covKing);
                            if (a.cov != b.cov) return b.cov.CompareTo(a.cov);
                            int da = casterPos.DistanceTo(a.pos);
                            int db = casterPos.DistanceTo(b.pos);
                            return da == db ? ComparePositions(a.pos, b.pos) : da.CompareTo(db);
                        });
                        candidates = killers.Select(c => c.pos).ToList();
                    }
                    else
                    {
                        harass.Sort((a, b) =>
                            a.dist != b.dist ? a.dist.CompareTo(b.dist) : ComparePositions(a.pos, b.pos));
                        // If nothing is covered, only the candidate nearest the enemy king is
                        // kept, and only within distance 2. Without a known king, the distance is
                        // int.MaxValue and the spell gets no target.
                        if (harass.Count == 0 || harass[0].dist > 2) return new List<Position>();
                        return new List<Position> { harass[0].pos };
                    }
                    if (candidates.Count <= maxTargets) return candidates;
                    return candidates.Take(maxTargets).ToList();
                }
            }

            if (candidates.Count > maxTargets)
            {
                // Without smart aiming, or for other spell types, the candidates nearest the
                // caster are kept, ties broken by X then Y.
                candidates.Sort((a, b) =>
                {
                    int da = casterPos.DistanceTo(a);
                    int db = casterPos.DistanceTo(b);
                    return da == db ? ComparePositions(a, b) : da.CompareTo(db);
                });
                candidates = candidates.Take(maxTargets).ToList();
            }

            return candidates;
        }

        private static int CompareByScoreDesc(ScoredCandidate a, ScoredCandidate b)
        {
            // List.Sort is not stable, so the signature tie-break is what makes equal-score order
            // deterministic.
            int cmp = b.Score.CompareTo(a.Score);
            return cmp != 0 ? cmp : CompareActionsSignature(a.Actions, b.Actions);
        }

        private static int CompareActionsSignature(PlayerActions a, PlayerActions b)
        {
            // Shorter action lists sort first. Then actions are compared pairwise by type, pawn,
            // spell, target pawn and target position, with ordinal string comparison and null
            // treated as empty.
            int cmp = a.Actions.Count.CompareTo(b.Actions.Count);
            if (cmp != 0) return cmp;

            for (int i = 0; i < a.Actions.Count; i++)
            {
                var ai = a.Actions[i];
                var bi = b.Actions[i];
                cmp = ai.Type.CompareTo(bi.Type);
                if (cmp != 0) return cmp;
                cmp = string.CompareOrdinal(ai.PawnId, bi.PawnId);
                if (cmp != 0) return cmp;
                cmp = string.CompareOrdinal(ai.SpellId ?? string.Empty, bi.SpellId ?? string.Empty);
                if (cmp != 0) return cmp;
                cmp = string.CompareOrdinal(ai.TargetPawnId ?? string.Empty, bi.TargetPawnId ?? string.Empty);
                if (cmp != 0) return cmp;
                cmp = ComparePositions(ai.TargetPosition, bi.TargetPosition);
                if (cmp != 0) return cmp;
            }

            return 0;
        }

        private static int ComparePositions(Position a, Position b)
        {
            int cmp = a.X.CompareTo(b.X);
            return cmp != 0 ? cmp : a.Y.CompareTo(b.Y);
        }

        private static int CountActiveActions(PlayerActions candidate)
        {
            // Moves do not count as active. Only casts, evolves and revives earn the activity
            // bonus and set the quality floor in PickWithinBand.
            return candidate.Actions.Count(a => a.Type == ActionType.CastSpell || a.Type == ActionType.Evolve || a.Type == ActionType.Resurrect);
        }

        private static readonly DuelCalculator DuelCalc = new DuelCalculator();

        private static List<List<int>> GetCombinations(int n, int k)
        {
            var result = new List<List<int>>();
            // A non-positive n or k gives no combinations, which makes EnumerateCandidates yield
            // nothing.
            if (k <= 0 || n <= 0) return result;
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

            // The bound n − k + depth leaves enough higher indices to fill the remaining slots.
            // For example, n=4, k=3 yields [0,1,2], [0,1,3], [0,2,3] and [1,2,3] in that order.
            for (int i = start; i <= n - k + depth; i++)
            {
                current[depth] = i;
                GenerateCombinations(result, current, i + 1, depth + 1, n, k);
            }
        }

        private static bool HasAlliedCollisions(GameState state, string playerId, PlayerActions candidate)
        {
            // Starts from the current tiles of the player's living pawns; dead pawns take no part.
            var futurePositions = new Dictionary<string, Position>();
            foreach (var p in state.Pawns)
            {
                if (p.PlayerId == playerId && p.IsAlive)
                {
                    futurePositions[p.Id] = p.Position;
                }
            }

            // Move targets are applied first. A later cast that moves its caster to the target
            // overrides the move for that pawn.
            foreach (var a in candidate.Actions)
            {
                if (a.Type == ActionType.Move)
                {
                    futurePositions[a.PawnId] = a.TargetPosition;
                }
            }

            foreach (var action in candidate.Actions)
            {
                if (action.Type == ActionType.CastSpell)
                {
                    var pawn = state.Pawns.FirstOrDefault(p => p.Id == action.PawnId);
                    var spell = pawn?.AvailableSpells.FirstOrDefault(s => s.Id == action.SpellId);
                    if (spell != null && spell.CasterMovesToTarget)
                    {
                        futurePositions[action.PawnId] = action.TargetPosition;
                    }
                }
            }

            var occupied = new HashSet<Position>();
            foreach (var kvp in futurePositions)
            {
                // Any two own pawns ending on the same tile make the candidate rejected. For
                // example, A moving onto the tile where B stays is a collision.
                if (!occupied.Add(kvp.Value))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
