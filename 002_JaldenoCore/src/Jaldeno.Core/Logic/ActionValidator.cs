using System;
using System.Collections.Generic;
using System.Linq;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic
{
    /// <summary>
    /// Validates whether a player's actions are legal given the current game state.
    /// </summary>
    public class ActionValidator
    {
        /// <summary>
        /// Cap on distinct champions acting in one round, counted by CountActiveChampions.
        /// </summary>
        private const int MaxActiveChampionsPerTurn = 3;

        private GameState _cacheState;
        private Dictionary<Pawn, HashSet<Position>> _moveTilesCache;

        private static string GetActiveChampionId(GameAction a)
        {
            switch (a.Type)
            {
                case ActionType.Move:
                case ActionType.CastSpell:
                case ActionType.Resurrect:
                    return a.PawnId;
                case ActionType.Evolve:
                    // An evolution counts the evolved pawn, falling back to the actor when no
                    // target is given.
                    return string.IsNullOrEmpty(a.TargetPawnId) ? a.PawnId : a.TargetPawnId;
                default:
                    // SendEnemy and unknown types never count as an active champion.
                    return null;
            }
        }

        /// <summary>
        /// Ids are distinct, so one pawn moving and casting counts once. A moves, A casts, B
        /// evolves C gives {A, C} = 2.
        /// </summary>
        private static int CountActiveChampions(IEnumerable<GameAction> actions)
        {
            var set = new HashSet<string>();
            foreach (var a in actions)
            {
                string id = GetActiveChampionId(a);
                if (!string.IsNullOrEmpty(id)) set.Add(id);
            }
            return set.Count;
        }

        /// <summary>
        /// Caches BFS move-tile results keyed by pawn for the lifetime of an MCTS iteration
        /// where game state and player actions are fixed. Avoids redundant BFS per pawn across
        /// all the per-action validations within one leaf evaluation.
        /// </summary>
        public void BeginStateCache(GameState state)
        {
            _cacheState = state;
            // The dictionary is reused and cleared, so entries never carry over from a previous
            // state.
            if (_moveTilesCache == null)
                _moveTilesCache = new Dictionary<Pawn, HashSet<Position>>();
            else
                _moveTilesCache.Clear();
        }

        public void EndStateCache()
        {
            _cacheState = null;
            _moveTilesCache?.Clear();
        }

        private HashSet<Position> MoveTiles(GameState state, Pawn pawn)
        {
            // The cache is used only for the exact state instance passed to BeginStateCache,
            // compared by reference. Entries are never invalidated before EndStateCache, so that
            // state must not change in between.
            if (_cacheState == null || !ReferenceEquals(state, _cacheState))
                return PathFinder.GetMoveTiles(state, pawn);

            if (!_moveTilesCache.TryGetValue(pawn, out var tiles))
            {
                tiles = PathFinder.GetMoveTiles(state, pawn);
                _moveTilesCache[pawn] = tiles;
            }
            return tiles;
        }

        // ── Submission rules ──────────────────────────

        // A key counts as "repeated" only if it already appeared earlier in the list. The first
        // occurrence does the counting; later ones are skipped. Uses a linear scan over the list
        // prefix instead of allocating a HashSet<string> per element.
        private static bool SeenBefore(List<GameAction> list, int i, Func<GameAction, bool> filter, Func<GameAction, string> keyOf, string key)
        {
            // A linear scan of the prefix, so each rule loop is quadratic in the list length.
            for (int k = 0; k < i; k++)
                if (filter(list[k]) && string.Equals(keyOf(list[k]), key)) return true;
            return false;
        }

        /// <summary>
        /// Counting starts at from inclusive, so the first occurrence is counted too.
        /// </summary>
        private static int CountMatching(List<GameAction> list, int from, ActionType type, Func<GameAction, string> keyOf, string key)
        {
            int n = 0;
            for (int i = from; i < list.Count; i++)
                if (list[i].Type == type && string.Equals(keyOf(list[i]), key)) n++;
            return n;
        }

        /// <summary>
        /// Validates all actions submitted by a player for one round: per-pawn and per-target limits,
        /// each action on its own, spells in the context of the whole round, final tile collisions
        /// and chain feasibility.
        /// </summary>
        public ValidationResult ValidateActions(GameState state, PlayerActions actions)
        {
            // The first failure wins. Later checks rely on the earlier ones, such as non-null
            // actions and an existing player.
            if (state == null || state.Players == null || state.Pawns == null)
                return ValidationResult.Fail("Partie introuvable");
            if (actions == null || actions.Actions == null)
                return ValidationResult.Fail("Actions manquantes");
            if (actions.Actions.Any(a => a == null))
                return ValidationResult.Fail("Action vide");
            if (state.Players.FirstOrDefault(p => p.Id == actions.PlayerId) == null)
                return ValidationResult.Fail("Joueur introuvable");
            // The cap is checked before the per-pawn limits.
            if (CountActiveChampions(actions.Actions) > MaxActiveChampionsPerTurn)
                return ValidationResult.Fail($"Vous ne pouvez déplacer ou utiliser que {MaxActiveChampionsPerTurn} champions ce tour");

            var list = actions.Actions;
            // One move / one cast per pawn.
            for (int i = 0; i < list.Count; i++)
            {
                string pid = list[i].PawnId;
                // Each distinct PawnId is counted once, at its first occurrence. Null ids are
                // grouped together, since string.Equals(null, null) is true. Evolve and Resurrect
                // entries are skipped by this limit.
                if (SeenBefore(list, i, _ => true, a => a.PawnId, pid)) continue;
                int moves = 0, casts = 0;
                // Starts at i so the first occurrence counts itself.
                for (int j = i; j < list.Count; j++)
                {
                    if (!string.Equals(list[j].PawnId, pid)) continue;
                    if (list[j].Type == ActionType.Move) moves++;
                    else if (list[j].Type == ActionType.CastSpell) casts++;
                }
                if (moves > 1) return ValidationResult.Fail($"{pid} a {moves} déplacements (max 1)");
                if (casts > 1) return ValidationResult.Fail($"{pid} a {casts} sorts (max 1)");
            }
            // One evolution per target, one resurrection per target.
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Type != ActionType.Evolve) continue;
                string target = list[i].TargetPawnId;
                // The count starts at the first occurrence, so more than 1 means a duplicate. Null
                // targets are grouped together.
                if (SeenBefore(list, i, a => a.Type == ActionType.Evolve, a => a.TargetPawnId, target)) continue;
                if (CountMatching(list, i, ActionType.Evolve, a => a.TargetPawnId, target) > 1)
                    return ValidationResult.Fail("Plusieurs évolutions ciblant " + target);
            }
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Type != ActionType.Resurrect) continue;
                string target = list[i].TargetPawnId;
                if (SeenBefore(list, i, a => a.Type == ActionType.Resurrect, a => a.TargetPawnId, target)) continue;
                if (CountMatching(list, i, ActionType.Resurrect, a => a.TargetPawnId, target) > 1)
                    return ValidationResult.Fail("Plusieurs résurrections ciblant " + target);
            }
            // One distinct resurrection target per reviver.
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Type != ActionType.Resurrect) continue;
                string reviver = list[i].PawnId;
                if (SeenBefore(list, i, a => a.Type == ActionType.Resurrect, a => a.PawnId, reviver)) continue;
                string firstTarget = list[i].TargetPawnId;
                // The same reviver repeating the same target was already rejected by the
                // per-target loop above. Only a second, different target fails here.
                for (int j = i + 1; j < list.Count; j++)
                {
                    if (list[j].Type == ActionType.Resurrect && string.Equals(list[j].PawnId, reviver)
                        && !string.Equals(list[j].TargetPawnId, firstTarget))
                        return ValidationResult.Fail(reviver + " ne peut ressusciter qu'un pion par tour");
                }
            }

            // No spell + evolve for same pawn in the same round.
            // Rationale: an evolution can reshape combat kit (caster -> Mighty Ninja etc.), making the planned cast
            // inconsistent with the post-evolution kit.
            var evolveePawnIds = new HashSet<string>(
                actions.Actions.Where(a => a.Type == ActionType.Evolve).Select(a => a.TargetPawnId));

            // Same constraint applies when the pawn is being revived this round.
            var resurrectedPawnIds = new HashSet<string>(
                actions.Actions.Where(a => a.Type == ActionType.Resurrect).Select(a => a.TargetPawnId));

            // A cast is keyed by its caster (PawnId), while evolution and resurrection sets are
            // keyed by target.
            foreach (var action in actions.Actions)
            {
                if (action.Type == ActionType.CastSpell)
                {
                    if (evolveePawnIds.Contains(action.PawnId))
                        return ValidationResult.Fail($"{action.PawnId} ne peut pas lancer un sort et évoluer dans le même tour");
                    if (resurrectedPawnIds.Contains(action.PawnId))
                        return ValidationResult.Fail($"{action.PawnId} ne peut pas lancer un sort et être ressuscité dans le même tour");
                }
            }

            // A resurrection tile that is not walkable or not adjacent to the reviver's planned
            // position is cleared (-1, -1) instead of failing the whole turn.
            foreach (var action in actions.Actions)
            {
                // Only resurrections that name a tile are checked here. The submitted GameAction
                // is changed in place, so the caller's list also sees (-1, -1). Origin is the
                // reviver's first queued move target, else its current tile.
                if (action.Type != ActionType.Resurrect || !action.HasTargetPosition) continue;
                var reviver = state.Pawns.FirstOrDefault(p => p.Id == action.PawnId);
                if (reviver == null) continue;
                var origin = actions.Actions.FirstOrDefault(a => a.Type == ActionType.Move && a.PawnId == reviver.Id)?.TargetPosition
                            ?? reviver.Position;
                if (!state.IsValidPosition(action.TargetPosition) || origin.DistanceTo(action.TargetPosition) > 1)
                    action.TargetPosition = new Position(-1, -1);
            }

            // Validate each action in context
            foreach (var action in actions.Actions)
            {
                // SendEnemy is a TowerDefense action, not a pawn action: it borrows PawnId for the
                // sender, so it must not go through the per-pawn checks below.
                if (action.Type == ActionType.SendEnemy) continue;
                // The order matters. The standalone checks pass first, then the spell is checked
                // against every submitted action, including those listed after it.
                var result = ValidateAction(state, actions.PlayerId, action);
                if (!result.IsValid) return result;
                if (action.Type == ActionType.CastSpell)
                {
                    // This can rewrite a self-targeted cast's TargetPosition to the caster's
                    // planned tile.
                    var contextResult = ValidateSpellInContext(state, actions.PlayerId, action, actions.Actions);
                    if (!contextResult.IsValid) return contextResult;
                }
            }

            // Collisions are checked on the tiles as rewritten by the steps above.
            var collisions = CheckFinalPositionCollisions(state, actions);
            if (!collisions.IsValid) return collisions;

            // Chain feasibility of the whole round (can be switched off via EnforceHumanEnterable).
            if (EnforceHumanEnterable)
            {
                // Passing this lets the reachability lookups use the move-tile cache.
                var chainFeasible = CheckHumanEnterable(state, actions, this);
                if (!chainFeasible.IsValid) return chainFeasible;
            }
            else if (ComputeReservedEnergy(state, actions.Actions) > state.Players.First(p => p.Id == actions.PlayerId).Energy)
                return ValidationResult.Fail("Pas assez d'énergie pour toutes ces actions");

            return ValidationResult.Success();
        }

        /// <summary>
        /// Validates a single action for a player.
        /// Used for backward compatibility / simple validation.
        /// </summary>
        public ValidationResult ValidateAction(GameState state, string playerId, GameAction action)
        {
            if (action == null)
                return ValidationResult.Fail("Action vide");
            // Handled (and validated) by the TowerDefense path; not a pawn action.
            if (action.Type == ActionType.SendEnemy)
                return ValidationResult.Success();

            var pawn = state.Pawns.FirstOrDefault(p => p.Id == action.PawnId);
            if (pawn == null)
                return ValidationResult.Fail($"Pion {action.PawnId} introuvable");
            if (!pawn.IsAlive)
                return ValidationResult.Fail($"{pawn.Name} est mort");
            if (pawn.PlayerId != playerId)
                return ValidationResult.Fail($"{pawn.Name} appartient à un autre joueur");

            switch (action.Type)
            {
                case ActionType.Move:
                    return ValidateMove(state, pawn, action);
                case ActionType.CastSpell:
                    return ValidateSpell(state, pawn, action);
                case ActionType.Resurrect:
                    return ValidateResurrect(state, pawn, action, playerId);
                case ActionType.Evolve:
                    return ValidateEvolve(state, pawn, action, playerId);
                default:
                    return ValidationResult.Fail("Type d'action inconnu");
            }
        }

        /// <summary>
        /// Validates an action in the context of other pending actions.
        /// The pending actions list should contain actions already validated this round.
        /// </summary>
        public ValidationResult ValidateActionInContext(
            GameState state,
            string playerId,
            GameAction action,
            List<GameAction> pendingActions)
        {
            if (action == null)
                return ValidationResult.Fail("Action vide");

            if (pendingActions == null)
                pendingActions = new List<GameAction>();

            string activeId = GetActiveChampionId(action);
            // Only actions that name an active champion are counted, so SendEnemy is skipped.
            // Dedup is simulated first so that replacing a queued action does not push the total
            // over. With three champions active, re-queuing a move for one of them drops its old
            // move and the count stays 3.
            if (action.Type != ActionType.SendEnemy && !string.IsNullOrEmpty(activeId))
            {
                // A copy, so ApplyDedup does not remove anything from the caller's pendingActions.
                var simulated = new List<GameAction>(pendingActions);
                ApplyDedup(simulated, action);
                simulated.Add(action);
                if (CountActiveChampions(simulated) > MaxActiveChampionsPerTurn)
                    return ValidationResult.Fail($"Vous ne pouvez déplacer ou utiliser que {MaxActiveChampionsPerTurn} champions ce tour");
            }

            switch (action.Type)
            {
                case ActionType.Move:
                    return ValidateMoveInContext(state, playerId, action, pendingActions);

                case ActionType.CastSpell:
                    return ValidateSpellInContext(state, playerId, action, pendingActions);

                case ActionType.Evolve:
                    return ValidateEvolveInContext(state, playerId, action, pendingActions);

                case ActionType.Resurrect:
                    return ValidateResurrectInContext(state, playerId, action, pendingActions);

                default:
                    return ValidationResult.Success();
            }
        }

        /// <summary>
        /// Removes actions from pendingActions that conflict with the new action,
        /// based on the queue deduplication rules. Invoked by the UI layer (queue
        /// path) when a new action needs to replace existing actions for the same subject.
        /// </summary>
        public static List<GameAction> ApplyDedup(List<GameAction> pendingActions, GameAction action)
        {
            // ApplyDedup changes pendingActions and returns what it removed. Within each case the
            // rules match different action types, so no action is listed twice. Types other than
            // the four listed remove nothing.
            var removed = new List<GameAction>();

            switch (action.Type)
            {
                case ActionType.Move:
                    // Only one move per pawn
                    removed.AddRange(pendingActions.FindAll(a => a.PawnId == action.PawnId && a.Type == ActionType.Move));
                    break;

                case ActionType.CastSpell:
                    // One spell per pawn (can have one move + one spell)
                    removed.AddRange(pendingActions.FindAll(a => a.PawnId == action.PawnId && a.Type == ActionType.CastSpell));
                    // A casting pawn cannot also be evolved or resurrected this round
                    removed.AddRange(pendingActions.FindAll(a => (a.Type == ActionType.Evolve || a.Type == ActionType.Resurrect) && a.TargetPawnId == action.PawnId));
                    break;

                case ActionType.Resurrect:
                    // One resurrection per target
                    removed.AddRange(pendingActions.FindAll(a => a.Type == ActionType.Resurrect && a.TargetPawnId == action.TargetPawnId));
                    // A pawn being resurrected cannot also cast this round
                    removed.AddRange(pendingActions.FindAll(a =>
                        a.PawnId == action.TargetPawnId && a.Type == ActionType.CastSpell));
                    // And one evolution per pawn in a round (replacing it)
                    removed.AddRange(pendingActions.FindAll(a => a.Type == ActionType.Evolve && a.TargetPawnId == action.TargetPawnId));
                    break;
                case ActionType.Evolve:
                    // One evolution per pawn to evolve
                    removed.AddRange(pendingActions.FindAll(a => a.Type == ActionType.Evolve && a.TargetPawnId == action.TargetPawnId));
                    // Or one spell per pawn in a round (replacing it)
                    removed.AddRange(pendingActions.FindAll(a => a.PawnId == action.TargetPawnId && a.Type == ActionType.CastSpell));
                    // Or one revive per pawn in a round (replacing it)
                    removed.AddRange(pendingActions.FindAll(a => a.Type == ActionType.Resurrect && a.TargetPawnId == action.TargetPawnId));
                    break;
            }

            foreach (var r in removed)
            {
                pendingActions.Remove(r);
            }

            return removed;
        }

        /// <summary>
        /// Position where the pawn will stand once queued actions resolve: its move, else unchanged.
        /// Charge moves are not queued as actions, so they are not reflected here.
        /// </summary>
        public static Position PlannedPosition(Pawn pawn, List<GameAction> pendingActions)
        {
            // Only the pawn's first queued move is used.
            return pendingActions.FirstOrDefault(a => a.PawnId == pawn.Id && a.Type == ActionType.Move)?.TargetPosition
                   ?? pawn.Position;
        }

        /// <summary>
        /// Queued spells from allies of this pawn aimed at its current queued tile. Only ally-target
        /// spells that are not self-targeted count.
        /// </summary>
        public static List<AimedSpell> FindSpellsAimedAtPawn(GameState state, List<GameAction> pendingActions, Pawn pawn)
        {
            var aimed = new List<AimedSpell>();
            var tile = PlannedPosition(pawn, pendingActions);
            foreach (var a in pendingActions)
            {
                // The pawn's own casts are skipped. Casts count only when aimed at its planned
                // tile, and only from casters with the same PlayerId.
                if (a.Type != ActionType.CastSpell || a.PawnId == pawn.Id || a.TargetPosition != tile) continue;
                var caster = state.Pawns.FirstOrDefault(p => p.Id == a.PawnId);
                if (caster == null || caster.PlayerId != pawn.PlayerId) continue;
                var spell = caster.FindAvailableSpellById(a.SpellId);
                if (spell != null && spell.AllyTargetOnly && !spell.SelfTarget)
                    aimed.Add(new AimedSpell { Action = a, Caster = caster, Spell = spell });
            }
            return aimed;
        }

        // Same reach check ValidateSpellInContext uses to accept a cast at its original target.
        private static bool IsWithinSpellRange(Spell spell, Position from, Position to)
        {
            int d = from.DistanceTo(to);
            return d <= spell.Range && d >= spell.MinRange;
        }

        /// <summary>
        /// Queues an action after deduplication. When a pawn moves, ally spells aimed at its tile and
        /// its own self-targeted spells follow it to the new tile; its other spells and its
        /// resurrection that fall out of reach from there are dropped. Returns the removed actions.
        /// </summary>
        public static List<GameAction> QueueAction(
            GameState state, List<GameAction> pendingActions, GameAction action)
        {
            // The mover and the spells aimed at it are read before dedup and before the new move
            // is queued. PlannedPosition therefore still returns the pawn's old tile. Reading them
            // after queueing would return the new tile and miss the spells aimed at the old one.
            var mover = action.Type == ActionType.Move
                ? state.Pawns.FirstOrDefault(p => p.Id == action.PawnId)
                : null;
            var aimed = mover != null ? FindSpellsAimedAtPawn(state, pendingActions, mover) : null;
            var removed = ApplyDedup(pendingActions, action);
            pendingActions.Add(action);
            if (mover == null) return removed;
            // Ally spells aimed at the old tile are retargeted to the new tile.
            foreach (var a in aimed)
                a.Action.TargetPosition = action.TargetPosition;
            // ToList snapshots the list so entries can be removed inside the loop. The move just
            // queued matches the PawnId filter, but as a Move it is never marked out of range. A
            // spell the pawn no longer has counts as out of range and is dropped.
            foreach (var pending in pendingActions.Where(a => a.PawnId == mover.Id).ToList())
            {
                bool outOfRange = false;
                if (pending.Type == ActionType.CastSpell)
                {
                    var spell = mover.FindAvailableSpellById(pending.SpellId);
                    if (spell != null && spell.SelfTarget)
                        pending.TargetPosition = action.TargetPosition;
                    else
                        outOfRange = spell == null || !IsWithinSpellRange(spell, action.TargetPosition, pending.TargetPosition);
                }
                else if (pending.Type == ActionType.Resurrect && pending.HasTargetPosition)
                    outOfRange = action.TargetPosition.DistanceTo(pending.TargetPosition) > 1;
                if (!outOfRange) continue;
                pendingActions.Remove(pending);
                removed.Add(pending);
            }
            return removed;
        }

        /// <summary>
        /// Pure cancel check: removing a pawn's actions would orphan a queued ally-spell aimed at
        /// its tile. On success, remaining holds the spells retargeted to where the pawn will stand.
        /// </summary>
        public static ValidationResult BuildCancelledActions(
            GameState state, List<GameAction> pendingActions, string pawnId, out List<GameAction> remaining)
        {
            // Drops the pawn's own actions and any evolution or resurrection aimed at it.
            // pendingActions itself is left untouched.
            remaining = pendingActions.FindAll(a =>
                a.PawnId != pawnId && !((a.Type == ActionType.Evolve || a.Type == ActionType.Resurrect) && a.TargetPawnId == pawnId));

            var pawn = state.Pawns.FirstOrDefault(p => p.Id == pawnId);
            // A missing or dead pawn has no planned tile to protect, so remaining is returned as
            // is.
            if (pawn == null || !pawn.IsAlive) return ValidationResult.Success();

            // The aim is computed on pendingActions, so the tile is where the pawn was going to
            // stand. After the cancel it stays on pawn.Position. Each aimed spell is kept only if
            // its caster, from its planned position in remaining, still reaches that tile.
            foreach (var aimed in FindSpellsAimedAtPawn(state, pendingActions, pawn))
            {
                int idx = remaining.IndexOf(aimed.Action);
                if (idx < 0) continue; // target queued by this same pawn: removed with it
                var caster = aimed.Caster;
                var spell = aimed.Spell;
                if (!IsWithinSpellRange(spell, PlannedPosition(caster, remaining), pawn.Position))
                    return ValidationResult.Fail(spell.Name + " vise " + pawn.Name +
                        " et ne l'atteindrait plus : annule d'abord ce sort");
                // A clone, so the caller's queued action is only changed if the caller takes
                // remaining.
                var retargeted = CloneAction(aimed.Action);
                retargeted.TargetPosition = pawn.Position;
                remaining[idx] = retargeted;
            }
            return ValidationResult.Success();
        }

        /// <summary>
        /// Fails only when the turn was submittable before the edit and no longer is after it.
        /// </summary>
        public ValidationResult KeepsTurnSubmittable(GameState state, string playerId, List<GameAction> before, List<GameAction> after)
        {
            // The outcome depends on both lists. If after is valid, this succeeds. If after is
            // invalid but before was valid, it fails with after's reason. If both are invalid, the
            // edit does not make things worse and succeeds. Both lists are cloned because
            // ValidateActions rewrites resurrection tiles and self-targeted spell tiles in place.
            var afterResult = ValidateActions(state, CloneTurn(playerId, after));
            if (afterResult.IsValid)
                return afterResult;
            return ValidateActions(state, CloneTurn(playerId, before)).IsValid
                ? afterResult
                : ValidationResult.Success();
        }

        /// <summary>
        /// Queue gate for a new action: simulates queueing it (dedup and retargeting included) on
        /// copies and reports why the turn would stop being submittable once it is queued.
        /// </summary>
        public ValidationResult CheckQueueKeepsTurnSubmittable(
            GameState state, string playerId, List<GameAction> pendingActions, GameAction action)
        {
            // The pending list and the action are both cloned, so dedup and retargeting never
            // touch the caller's queue.
            var after = CloneTurn(playerId, pendingActions).Actions;
            QueueAction(state, after, CloneAction(action));
            return KeepsTurnSubmittable(state, playerId, pendingActions, after);
        }

        public static GameAction CloneAction(GameAction a) => new GameAction
        {
            Type = a.Type,
            PawnId = a.PawnId,
            TargetPosition = a.TargetPosition,
            SpellId = a.SpellId,
            TargetPawnId = a.TargetPawnId
        };

        private static PlayerActions CloneTurn(string playerId, List<GameAction> actions) => new PlayerActions
        {
            PlayerId = playerId,
            Actions = actions.Select(CloneAction).ToList()
        };

        public struct ReservedEnergyBreakdown
        {
            public int Evolve;
            public int Resurrect;
            public int Spell;
            public int SendEnemy;
            public int Total => Evolve + Resurrect + Spell + SendEnemy;
        }

        public struct AimedSpell
        {
            public GameAction Action;
            public Pawn Caster;
            public Spell Spell;
        }

        /// <summary>
        /// Each action type adds its own cost. An evolution costs EvolutionCostSilver from Bronze
        /// and EvolutionCostGold from any other level. A resurrection is free when the reviver is
        /// not a king and CanResurrectNow, otherwise it costs the target's RespawnCost. Actions
        /// whose pawn, spell or enemy is not found add 0.
        /// </summary>
        public static ReservedEnergyBreakdown ComputeReservedEnergyBreakdown(GameState state, List<GameAction> pendingActions,
            List<TDSendableEnemy> enemyCatalog = null)
        {
            var breakdown = new ReservedEnergyBreakdown();
            foreach (var a in pendingActions)
            {
                if (a.Type == ActionType.Evolve)
                {
                    var pawn = FindPawnById(state, a.TargetPawnId);
                    if (pawn != null)
                        breakdown.Evolve += pawn.Level == EvolutionLevel.Bronze ? pawn.EvolutionCostSilver : pawn.EvolutionCostGold;
                }
                else if (a.Type == ActionType.Resurrect)
                {
                    var reviver = FindPawnById(state, a.PawnId);
                    bool free = reviver != null && !reviver.IsKing && reviver.CanResurrectNow;
                    if (!free)
                    {
                        var target = FindPawnById(state, a.TargetPawnId);
                        if (target != null) breakdown.Resurrect += target.RespawnCost;
                    }
                }
                else if (a.Type == ActionType.CastSpell)
                {
                    var caster = FindPawnById(state, a.PawnId);
                    Spell spell = null;
                    if (caster != null)
                    {
                        // Spell cost comes from caster.Spells rather than FindAvailableSpellById,
                        // and only positive costs count.
                        foreach (var s in caster.Spells)
                        {
                            if (s.Id == a.SpellId) { spell = s; break; }
                        }
                    }
                    if (spell != null && spell.EnergyCost > 0)
                        breakdown.Spell += spell.EnergyCost;
                }
                else if (a.Type == ActionType.SendEnemy)
                {
                    // SpellId carries the sent enemy id.
                    TDSendableEnemy sendable = null;
                    // Without a catalog, SendEnemy actions reserve nothing.
                    if (enemyCatalog != null)
                    {
                        foreach (var e in enemyCatalog)
                        {
                            if (e.EnemyId == a.SpellId) { sendable = e; break; }
                        }
                    }
                    if (sendable != null) breakdown.SendEnemy += sendable.SendCost;
                }
            }
            return breakdown;
        }

        private static Pawn FindPawnById(GameState state, string id)
        {
            var list = state.Pawns;
            for (int i = 0; i < list.Count; i++)
                if (list[i].Id == id) return list[i];
            return null;
        }

        public static int ComputeReservedEnergy(GameState state, List<GameAction> pendingActions,
            List<TDSendableEnemy> enemyCatalog = null)
        {
            return ComputeReservedEnergyBreakdown(state, pendingActions, enemyCatalog).Total;
        }

        // ── Context-aware validation ──────────────────────────────

        private ValidationResult ValidateMoveInContext(GameState state, string playerId, GameAction action, List<GameAction> pendingActions)
        {
            // Check if this pawn already has a pending move
            var existingMoves = pendingActions.Where(a => a.Type == ActionType.Move).Select(a => a.PawnId).Distinct().ToList();
            // Only distinct pawns with a queued move count here. A pawn already moving may
            // re-queue.
            if (!existingMoves.Contains(action.PawnId) && existingMoves.Count >= MaxActiveChampionsPerTurn)
                return ValidationResult.Fail($"Vous ne pouvez déplacer ou utiliser que {MaxActiveChampionsPerTurn} champions ce tour");

            var targetPos = action.TargetPosition;
            var occupant = state.GetPawnAt(targetPos);

            // An ally on the tile is accepted when it has its own queued move or is a summon being
            // moved this round.
            if (occupant != null && occupant.IsAlive && occupant.PlayerId == playerId && occupant.Id != action.PawnId)
            {
                if (!pendingActions.Any(a => a.Type == ActionType.Move && a.PawnId == occupant.Id)
                    && !IsSummonBeingMoved(state, pendingActions, occupant))
                {
                    return ValidationResult.Fail($"Un allié ({occupant.Name}) occupe cette case");
                }
            }

            // The pawn's own earlier move is excluded, so re-queuing to the same tile passes.
            if (pendingActions.Any(a => a.Type == ActionType.Move && a.PawnId != action.PawnId && a.TargetPosition == targetPos))
                return ValidationResult.Fail("Un allié se déplace déjà sur cette case");

            // A queued dashing spell of any unit already targets this tile (e.g. Jin Mao's Lightning Step),
            // so the unit would otherwise end its round on top of it.
            if (HasPendingDashTo(state, pendingActions, action.PawnId, targetPos))
                return ValidationResult.Fail("Un allié fait un dash sur cette case");

            // A queued resurrection revives its corpse on its target tile.
            if (HasPendingResurrectAt(pendingActions, targetPos))
                return ValidationResult.Fail("Un allié est ressuscité sur cette case");

            // A queued summon (e.g. Burst's rally spell) travels to this tile when it lands.
            if (HasPendingSummonAt(state, pendingActions, null, targetPos))
                return ValidationResult.Fail("Une invocation est prévue sur cette case");

            // Queued ally-spells aimed at this pawn follow it to its new tile, so the new tile must stay
            // in the caster's range.
            var movedPawn = state.Pawns.FirstOrDefault(p => p.Id == action.PawnId);
            // Aimed spells are found at the pawn's current planned tile, which includes any move
            // already queued for it.
            if (movedPawn != null)
            {
                foreach (var aimed in FindSpellsAimedAtPawn(state, pendingActions, movedPawn))
                {
                    if (!IsWithinSpellRange(aimed.Spell, PlannedPosition(aimed.Caster, pendingActions), targetPos))
                        return ValidationResult.Fail(aimed.Spell.Name + " vise " + movedPawn.Name +
                            " et ne l'atteindrait plus : annule d'abord ce sort");
                }
            }

            return ValidationResult.Success();
        }

        private ValidationResult ValidateSpellInContext(GameState state, string playerId, GameAction action, List<GameAction> pendingActions)
        {
            // First validate the basic spell rules
            var pawn = state.Pawns.FirstOrDefault(p => p.Id == action.PawnId);
            if (pawn == null)
                return ValidationResult.Fail("Pion introuvable");

            var spell = pawn.FindAvailableSpellById(action.SpellId);
            if (spell == null)
                return ValidationResult.Fail("Sort introuvable");

            // Check energy accounting for pending actions
            if (spell.EnergyCost > 0)
            {
                // A missing player counts as 0 energy. This pawn's own casts are left out because
                // this cast replaces them. During ValidateActions the list includes this very
                // cast, so without that exclusion it would be counted twice. For example, with
                // Energy 10, a queued evolution reserving 6 and a cost of 5, 4 is available and
                // the cast fails.
                var player = state.Players.FirstOrDefault(p => p.Id == playerId);
                // Energy reserved by the other pending actions (this pawn's casts excluded)
                var otherPending = pendingActions.Where(a => a.Type != ActionType.CastSpell || a.PawnId != action.PawnId).ToList();
                int reservedEnergy = ComputeReservedEnergy(state, otherPending);
                int availableEnergy = (player?.Energy ?? 0) - reservedEnergy;

                if (availableEnergy < spell.EnergyCost)
                    return ValidationResult.Fail($"Pas assez d'énergie pour {spell.Name} (besoin de {spell.EnergyCost}, disponible : {availableEnergy})");
            }

            // Summon spells require a walkable target tile with no ally left standing on it.
            if (spell.Type == SpellType.Summon)
            {
                if (!state.IsValidPosition(action.TargetPosition))
                    return ValidationResult.Fail("Impossible d'invoquer sur une case non praticable");

                // Summons are seen at their post-charge tiles, so the summon chosen for relocation
                // matches what resolution will move.
                var charged = ChargeDestinations(state, playerId, pendingActions);
                var summon = SpellExecutor.FindSummonToRelocate(state, pawn, spell, action.TargetPosition,
                    p => charged.TryGetValue(p.Id, out var to) ? to : p.Position);
                // The summon this cast will place, whether existing or about to be created. It may
                // stand on the tile, since it is the one landing there.
                string expectedSummonId = summon?.Id ?? SpellExecutor.NextSummonId(state, pawn, spell);

                var pawnOnTile = state.GetPawnAt(action.TargetPosition);
                // AreAllies is used here, while the move and dash checks compare PlayerId
                // directly.
                if (pawnOnTile != null && pawnOnTile.IsAlive && state.AreAllies(pawnOnTile.PlayerId, playerId)
                    && pawnOnTile.Id != expectedSummonId)
                {
                    if (!pendingActions.Any(a => a.Type == ActionType.Move && a.PawnId == pawnOnTile.Id)
                        && !IsSummonBeingMoved(state, pendingActions, pawnOnTile))
                    {
                        return ValidationResult.Fail("Impossible d'invoquer sur une case occupée par un allié");
                    }
                }

                // The expected summon's own queued move is ignored, since it is the pawn landing
                // here.
                var allyMovingHere = pendingActions.FirstOrDefault(
                    a => a.Type == ActionType.Move && a.TargetPosition == action.TargetPosition && a.PawnId != expectedSummonId);
                if (allyMovingHere != null)
                {
                    var movingPawn = state.Pawns.FirstOrDefault(p => p.Id == allyMovingHere.PawnId);
                    if (movingPawn != null && state.AreAllies(movingPawn.PlayerId, playerId))
                        return ValidationResult.Fail("Un allié se déplace sur cette case");
                }
                if (HasPendingDashTo(state, pendingActions, action.PawnId, action.TargetPosition))
                    return ValidationResult.Fail("Un allié fait un dash sur cette case");
                if (HasPendingResurrectAt(pendingActions, action.TargetPosition))
                    return ValidationResult.Fail("Un allié est ressuscité sur cette case");
                // This caster's actions are excluded so the cast does not match itself when the
                // whole round is passed as pending.
                if (HasPendingSummonAt(state, pendingActions, action.PawnId, action.TargetPosition))
                    return ValidationResult.Fail("Une autre invocation est prévue sur cette case");
            }

            // Range is measured from the caster's planned position (its queued move, else where it stands).
            var casterMove = pendingActions.FirstOrDefault(a => a.PawnId == action.PawnId && a.Type == ActionType.Move);
            var casterFuturePosition = casterMove?.TargetPosition ?? pawn.Position;

            // A self-targeted spell is moved onto the caster's planned tile, which rewrites the
            // action. It then skips the walkability, range, ally and dash checks below.
            if (spell.SelfTarget)
            {
                action.TargetPosition = casterFuturePosition;
                return ValidationResult.Success();
            }

            if (!spell.CanTargetNonWalkable && !state.IsValidPosition(action.TargetPosition))
                return ValidationResult.Fail("Impossible de cibler une case non praticable");
            if (spell.CanTargetNonWalkable && !state.IsInBounds(action.TargetPosition))
                return ValidationResult.Fail("La cible est hors limites");

            int distance = casterFuturePosition.DistanceTo(action.TargetPosition);
            // The accepted range is inclusive on both ends: MinRange ≤ d ≤ Range. With Range 3 and
            // MinRange 2, a distance of 1 or 4 fails, and 2 or 3 passes.
            if (distance > spell.Range)
                return ValidationResult.Fail($"{spell.Name} a une portée de {spell.Range} (la cible est à {distance} cases)");
            if (distance < spell.MinRange)
                return ValidationResult.Fail($"{spell.Name} nécessite une portée min de {spell.MinRange} (la cible est à {distance} cases)");
            if (IsRepeatedDelayedTarget(state, action.PawnId, spell, action.TargetPosition))
                return ValidationResult.Fail($"{spell.Name} vise déjà cette case : choisis une autre cible ce tour-ci");

            if (spell.AllyTargetOnly)
            {
                // Allies are the player's own living pawns other than the caster, placed at their
                // planned tiles. A cast on an ally's current tile fails once that ally has queued
                // a move away.
                var allyOnTarget = state.Pawns.Any(p =>
                {
                    if (!p.IsAlive || p.PlayerId != playerId || p.Id == action.PawnId) return false;
                    var allyPos = pendingActions.FirstOrDefault(a => a.PawnId == p.Id && a.Type == ActionType.Move)?.TargetPosition ?? p.Position;
                    return allyPos == action.TargetPosition;
                });
                if (!allyOnTarget)
                    return ValidationResult.Fail($"{spell.Name} doit viser un allié");
            }

            if (spell.CasterMovesToTarget)
            {
                var dashTarget = action.TargetPosition;
                var pawnAtTarget = state.GetPawnAt(dashTarget);
                if (pawnAtTarget != null && pawnAtTarget.IsAlive && pawnAtTarget.PlayerId == playerId
                    && pawnAtTarget.Id != action.PawnId)
                {
                    if (!pendingActions.Any(a => a.Type == ActionType.Move && a.PawnId == pawnAtTarget.Id)
                        && !IsSummonBeingMoved(state, pendingActions, pawnAtTarget))
                    {
                        return ValidationResult.Fail("Un allié (" + pawnAtTarget.Name + ") occupe cette case");
                    }
                }

                // Another pending move already targets this tile; the dash would overlap it.
                if (pendingActions.Any(a => a.Type == ActionType.Move && a.PawnId != action.PawnId && a.TargetPosition == dashTarget))
                    return ValidationResult.Fail("Un allié se déplace déjà sur cette case");
                // A queued dashing spell from another unit already targets this tile (e.g. Jin Mao's
                // Lightning Step), so the caster would otherwise end up on top of it.
                if (HasPendingDashTo(state, pendingActions, action.PawnId, dashTarget))
                    return ValidationResult.Fail("Un allié fait un dash sur cette case");
                // A queued resurrection places its corpse on its target tile, where the dashing
                // caster cannot also stand.
                if (HasPendingResurrectAt(pendingActions, dashTarget))
                    return ValidationResult.Fail("Un allié est ressuscité sur cette case");
                // A queued summon (e.g. Burst's rally spell) travels to this tile when it lands.
                if (HasPendingSummonAt(state, pendingActions, action.PawnId, dashTarget))
                    return ValidationResult.Fail("Une invocation est prévue sur cette case");
            }

            return ValidationResult.Success();
        }

        private ValidationResult ValidateEvolveInContext(GameState state, string playerId, GameAction action, List<GameAction> pendingActions)
        {
            var evolvingPawn = state.Pawns.FirstOrDefault(p => p.Id == action.TargetPawnId);
            if (evolvingPawn == null)
                return ValidationResult.Fail("Pion cible introuvable");

            // Bronze uses the Silver cost, any other level the Gold cost. A negative cost means no
            // evolution is available.
            int cost = evolvingPawn.Level == EvolutionLevel.Bronze ? evolvingPawn.EvolutionCostSilver : evolvingPawn.EvolutionCostGold;
            if (evolvingPawn.IsKing || cost < 0)
                return ValidationResult.Fail($"{evolvingPawn.Name} ne peut pas évoluer");

            var player = state.Players.First(p => p.Id == playerId);

            // Count energy from other pending actions (not this evolution itself)
            var otherPending = pendingActions.Where(a => a.Type != ActionType.Evolve || a.TargetPawnId != action.TargetPawnId).ToList();
            int reservedEnergy = ComputeReservedEnergy(state, otherPending);
            int availableEnergy = player.Energy - reservedEnergy;

            if (availableEnergy < cost)
                return ValidationResult.Fail($"Pas assez d'énergie pour évoluer {evolvingPawn.Name} (besoin de {cost}, disponible : {availableEnergy})");

            return ValidationResult.Success();
        }

        private ValidationResult ValidateResurrectInContext(GameState state, string playerId, GameAction action, List<GameAction> pendingActions)
        {
            var deadPawn = state.Pawns.FirstOrDefault(p => p.Id == action.TargetPawnId);
            if (deadPawn == null)
                return ValidationResult.Fail("Pion cible introuvable");

            var reviver = state.Pawns.FirstOrDefault(p => p.Id == action.PawnId);
            // Free when a non-king reviver CanResurrectNow, otherwise the target's RespawnCost.
            int cost = reviver != null && !reviver.IsKing && reviver.CanResurrectNow ? 0 : deadPawn.RespawnCost;
            var player = state.Players.First(p => p.Id == playerId);

            // Count energy from other pending actions (not a resurrection of this same pawn, which this one replaces)
            var otherPending = pendingActions.Where(a => a.Type != ActionType.Resurrect || a.TargetPawnId != action.TargetPawnId).ToList();
            int reservedEnergy = ComputeReservedEnergy(state, otherPending);
            int availableEnergy = player.Energy - reservedEnergy;

            if (availableEnergy < cost)
                return ValidationResult.Fail($"Pas assez d'énergie pour ressusciter {deadPawn.Name} (besoin de {cost}, disponible : {availableEnergy})");

            // One resurrection per pawn per round
            if (pendingActions.Any(a => a.Type == ActionType.Resurrect && a.PawnId == action.PawnId && a.TargetPawnId != action.TargetPawnId))
                return ValidationResult.Fail("Une seule résurrection par tour pour ce champion");

            // The revived pawn's tile must be walkable, next to the reviver's planned position,
            // and not taken by an ally.
            var target = action.TargetPosition;
            if (action.HasTargetPosition)
            {
                var king = state.Pawns.FirstOrDefault(p => p.Id == action.PawnId);
                if (king == null)
                    return ValidationResult.Fail("Roi introuvable");
                var kingFuture = pendingActions.FirstOrDefault(a => a.PawnId == king.Id && a.Type == ActionType.Move)?.TargetPosition
                    ?? king.Position;
                if (!state.IsValidPosition(target))
                    return ValidationResult.Fail("La position de résurrection n'est pas praticable");
                if (kingFuture.DistanceTo(target) > 1)
                    return ValidationResult.Fail("La position de résurrection doit être adjacente au roi");
                if (pendingActions.Any(a => a.Type == ActionType.Move && a.TargetPosition == target))
                    return ValidationResult.Fail("Un allié se déplace déjà sur cette case");
                var pawnAt = state.GetPawnAt(target);
                if (pawnAt != null && pawnAt.IsAlive && pawnAt.PlayerId == playerId
                    && !pendingActions.Any(a => a.Type == ActionType.Move && a.PawnId == pawnAt.Id)
                    && !IsSummonBeingMoved(state, pendingActions, pawnAt))
                {
                    return ValidationResult.Fail("Un allié (" + pawnAt.Name + ") occupe cette case");
                }
                // A queued dashing spell already targets this tile.
                if (HasPendingDashTo(state, pendingActions, null, target))
                    return ValidationResult.Fail("Un allié fait un dash sur cette case");
                // A queued summon travels to this tile later this round.
                if (HasPendingSummonAt(state, pendingActions, null, target))
                    return ValidationResult.Fail("Une invocation est prévue sur cette case");
            }

            return ValidationResult.Success();
        }

        /// <summary>
        /// In Tower Defense, a delayed spell may not target a tile that a pending delayed cast of the
        /// same spell by the same caster already targets. Other game modes are untouched.
        /// </summary>
        public static bool IsRepeatedDelayedTarget(GameState state, string casterId, Spell spell, Position target)
        {
            // A null state or spell, any non-TowerDefense mode, or a Delay of 0 or less never
            // counts as repeated.
            if (state == null || spell == null || !state.IsTowerDefense) return false;
            if (spell.Delay <= 0) return false;
            return state.PendingDelayedSpells.Any(p =>
                p.CasterId == casterId && p.SpellId == spell.Id && p.TargetPosition == target);
        }

        /// <summary>
        /// Destinations of summon charges for the player's living champions whose summon charge spell is
        /// passive or queued this round, keyed by summon pawn id.
        /// </summary>
        public static Dictionary<string, Position> ChargeDestinations(
            GameState state, string playerId, List<GameAction> actions)
        {
            // A null state yields an empty map. The actions are wrapped as a single PlayerActions
            // for ComputeSummonChargeMoves.
            var charged = new Dictionary<string, Position>();
            if (state == null) return charged;

            var reservedPlayer = new PlayerActions { PlayerId = playerId, Actions = actions ?? new List<GameAction>() };
            var actionsPerPlayer = new List<PlayerActions> { reservedPlayer };

            // Iterates over a snapshot of Pawns.
            foreach (var champion in state.Pawns.ToList())
            {
                if (!champion.IsAlive || champion.IsSummon || champion.PlayerId != playerId) continue;
                // A passive charge spell takes precedence. A queued charge cast is looked up only
                // when the champion has no passive one.
                var chargeSpell = champion.FindAvailableSpell(sp => sp.IsPassive && sp.IsSummonCharge);
                if (chargeSpell == null)
                {
                    foreach (var a in reservedPlayer.Actions)
                    {
                        if (a.Type != ActionType.CastSpell || a.PawnId != champion.Id) continue;
                        var s = champion.FindAvailableSpellById(a.SpellId);
                        if (s != null && s.IsSummonCharge) { chargeSpell = s; break; }
                    }
                }
                if (chargeSpell == null) continue;
                foreach (var move in TurnResolver.ComputeSummonChargeMoves(
                             state, actionsPerPlayer, champion, chargeSpell, out _))
                {
                    // If two champions move the same summon id, the later champion's destination
                    // wins.
                    charged[move.Summon.Id] = move.To;
                }
            }
            return charged;
        }

        /// <summary>
        /// True in three cases. The owner is alive, has a passive charge, and the charge moves this
        /// summon. The owner queued a summon spell that relocates this summon. Or the owner queued
        /// any summon-charge cast, in which case the summon is not checked.
        /// </summary>
        private static bool IsSummonBeingMoved(GameState state, List<GameAction> pendingActions, Pawn summon)
        {
            if (!summon.IsSummon || string.IsNullOrEmpty(summon.SummonOwnerPawnId))
                return false;

            var owner = state.Pawns.FirstOrDefault(p => p.Id == summon.SummonOwnerPawnId);
            if (owner != null && owner.IsAlive)
            {
                if (owner.HasAvailableSpell(sp => sp.IsPassive && sp.IsSummonCharge)
                    && ChargeDestinations(state, owner.PlayerId, pendingActions).ContainsKey(summon.Id))
                    return true;
            }

            foreach (var a in pendingActions)
            {
                if (a.Type != ActionType.CastSpell || a.PawnId != summon.SummonOwnerPawnId) continue;
                var caster = state.Pawns.FirstOrDefault(p => p.Id == a.PawnId);
                if (caster == null) continue;
                var spell = caster.FindAvailableSpellById(a.SpellId);
                if (spell == null) continue;

                if (spell.Type == SpellType.Summon && !string.IsNullOrEmpty(spell.SummonPawnId))
                {
                    var resolved = SpellExecutor.FindSummonToRelocate(state, caster, spell, a.TargetPosition);
                    if (resolved?.Id == summon.Id) return true;
                }
                if (spell.IsSummonCharge) return true;
            }
            return false;
        }

        private static bool HasPendingResurrectAt(List<GameAction> pendingActions, Position target)
        {
            return pendingActions.Any(a =>
                a.Type == ActionType.Resurrect && a.HasTargetPosition && a.TargetPosition == target);
        }

        /// <summary>
        /// Whether a queued summon spell targets this tile, where its summon will land.
        /// excludePawnId skips that caster's own actions.
        /// </summary>
        private static bool HasPendingSummonAt(GameState state, List<GameAction> pendingActions, string excludePawnId, Position target)
        {
            foreach (var other in pendingActions)
            {
                if (other.Type != ActionType.CastSpell) continue;
                // A null excludePawnId excludes no caster.
                if (excludePawnId != null && other.PawnId == excludePawnId) continue;
                if (other.TargetPosition != target) continue;

                var caster = state.Pawns.FirstOrDefault(p => p.Id == other.PawnId);
                var spell = caster?.FindAvailableSpellById(other.SpellId);
                if (spell != null && spell.Type == SpellType.Summon) return true;
            }
            return false;
        }

        /// <summary>
        /// Whether a queued spell that moves its caster onto the target tile (CasterMovesToTarget,
        /// e.g. Jin Mao's Lightning Step) lands on this tile. No other pawn may end its round there.
        /// </summary>
        private static bool HasPendingDashTo(GameState state, List<GameAction> pendingActions, string excludePawnId, Position target)
        {
            foreach (var other in pendingActions)
            {
                if (other.Type != ActionType.CastSpell) continue;
                if (other.PawnId == excludePawnId) continue; // that unit's own action: its own tile is fine
                if (other.TargetPosition != target) continue;

                var caster = state.Pawns.FirstOrDefault(p => p.Id == other.PawnId);
                var spell = caster?.FindAvailableSpellById(other.SpellId);
                if (spell != null && spell.CasterMovesToTarget) return true;
            }
            return false;
        }

        /// <summary>
        /// Rejects a submission where two of the player's pawns would end on the same tile after moves,
        /// charges, dashes, summons and resurrections, when at least one of them got there through this
        /// round's actions.
        /// </summary>
        public static ValidationResult CheckFinalPositionCollisions(GameState state, PlayerActions actions)
        {
            // Final tiles start from the player's living pawns and are overwritten in order:
            // moves, charges, dashes, summons, then resurrections. A later entry for the same id
            // wins.
            var finalPositions = new Dictionary<string, Position>(state.Pawns.Count);
            var actionMovers = new HashSet<string>();

            foreach (var p in state.Pawns)
            {
                if (p.PlayerId == actions.PlayerId && p.IsAlive)
                    finalPositions[p.Id] = p.Position;
            }
            foreach (var a in actions.Actions)
            {
                if (a.Type == ActionType.Move)
                {
                    finalPositions[a.PawnId] = a.TargetPosition;
                    actionMovers.Add(a.PawnId);
                }
            }
            // Charge landings are not added to actionMovers. A clash between two pawns that only
            // charged or stayed put is not reported.
            foreach (var kv in ChargeDestinations(state, actions.PlayerId, actions.Actions))
                finalPositions[kv.Key] = kv.Value;
            foreach (var a in actions.Actions)
            {
                if (a.Type != ActionType.CastSpell) continue;
                var caster = state.Pawns.FirstOrDefault(p => p.Id == a.PawnId);
                if (caster == null) continue;
                var spell = caster.FindAvailableSpellById(a.SpellId);
                if (spell != null && spell.CasterMovesToTarget)
                {
                    finalPositions[a.PawnId] = a.TargetPosition;
                    actionMovers.Add(a.PawnId);
                }
                // Summon spells place (or relocate) the caster's summon on the cast target.
                if (spell != null && spell.Type == SpellType.Summon)
                {
                    // The relocation lookup reads tiles already updated by moves and charges. A
                    // summon that does not exist yet is keyed with "new:" so it gets its own
                    // entry.
                    var movedId = SpellExecutor.FindSummonToRelocate(state, caster, spell, a.TargetPosition, fp =>
                        finalPositions.TryGetValue(fp.Id, out var pos) ? pos : fp.Position)?.Id
                        ?? "new:" + SpellExecutor.NextSummonId(state, caster, spell);
                    finalPositions[movedId] = a.TargetPosition;
                    actionMovers.Add(movedId);
                }
            }
            // Resurrected pawns land on their target tile.
            foreach (var a in actions.Actions)
            {
                if (a.Type != ActionType.Resurrect || !a.HasTargetPosition) continue;
                // Dead pawns are absent from the starting set, so a resurrection adds a new entry.
                finalPositions[a.TargetPawnId] = a.TargetPosition;
                actionMovers.Add(a.TargetPawnId);
            }
            // Pairwise scan, quadratic in the number of tracked pawns. A shared tile fails only if
            // at least one of the two got there through this round's actions.
            int count = finalPositions.Count;
            if (count > 1)
            {
                var ids = new string[count];
                var tiles = new Position[count];
                int i = 0;
                foreach (var kv in finalPositions)
                {
                    ids[i] = kv.Key;
                    tiles[i] = kv.Value;
                    i++;
                }
                for (int x = 0; x < count; x++)
                {
                    for (int y = x + 1; y < count; y++)
                    {
                        if (tiles[x] != tiles[y]) continue;
                        if (actionMovers.Contains(ids[x]) || actionMovers.Contains(ids[y]))
                            return ValidationResult.Fail("Des alliés se retrouveraient sur la même case après résolution");
                    }
                }
            }
            return ValidationResult.Success();
        }

        /// <summary>
        /// Checks that the round's landings do not conflict and that its moves can be chained at resolution.
        /// </summary>
        public static ValidationResult CheckHumanEnterable(GameState state, PlayerActions actions)
        {
            return CheckHumanEnterable(state, actions, null);
        }

        private static ValidationResult CheckHumanEnterable(GameState state, PlayerActions actions, ActionValidator tilesCache)
        {
            var pending = actions.Actions;
            // An empty round succeeds before the energy check.
            if (pending.Count == 0) return ValidationResult.Success();
            string playerId = actions.PlayerId;

            var player = state.Players.FirstOrDefault(p => p.Id == playerId);
            // No enemy catalog is passed here, so SendEnemy actions add no reserved energy.
            if (player != null && ComputeReservedEnergy(state, pending) > player.Energy)
                return ValidationResult.Fail("Pas assez d'énergie pour toutes ces actions");

            // Pawns moving this round.
            var movers = new HashSet<string>();
            foreach (var a in pending)
                if (a.Type == ActionType.Move) movers.Add(a.PawnId);

            // Pawns leaving their tile at resolution: movers, charging summons and relocated summons.
            var vacating = new HashSet<string>(movers);
            foreach (var a in pending)
            {
                if (a.Type != ActionType.CastSpell) continue;
                var caster = state.Pawns.FirstOrDefault(p => p.Id == a.PawnId);
                var spell = caster?.FindAvailableSpellById(a.SpellId);
                if (spell == null) continue;
                // A summon-charge cast makes every living summon of that owner vacate, whether or
                // not it ends up moving.
                if (spell.IsSummonCharge)
                    foreach (var p in state.Pawns)
                        if (p.IsAlive && p.IsSummon && p.SummonOwnerPawnId == a.PawnId) vacating.Add(p.Id);
                if (spell.Type == SpellType.Summon && !string.IsNullOrEmpty(spell.SummonPawnId))
                {
                    var relocated = SpellExecutor.FindSummonToRelocate(state, caster, spell, a.TargetPosition);
                    if (relocated != null) vacating.Add(relocated.Id);
                }
            }
            // Charging summons vacate their tiles the same way.
            var chargedTiles = ChargeDestinations(state, playerId, pending);
            foreach (var key in chargedTiles.Keys) vacating.Add(key);

            // Tile ownership at resolution: every landing (move, spell dash, summon, revive) claims its
            // tile for its pawn. A landing fails on another pawn's claim, or on an ally that stays put.
            var claims = new Dictionary<Position, string>();

            // The first claimant of a tile keeps it, and the same claimant may claim it again. The
            // landing also needs the current occupant to be empty, dead, an enemy, the claimant
            // itself, or a pawn that vacates.
            bool ClaimTile(Position tile, string claimant)
            {
                if (claims.TryGetValue(tile, out var existing) && existing != claimant)
                    return false;
                claims[tile] = claimant;
                var occ = state.GetPawnAt(tile);
                return occ == null || !occ.IsAlive || occ.PlayerId != playerId || occ.Id == claimant || vacating.Contains(occ.Id);
            }

            foreach (var a in pending)
            {
                if (a.Type == ActionType.Move)
                {
                    if (ClaimTile(a.TargetPosition, a.PawnId)) continue;
                    return ValidationResult.Fail("Un allié occupe déjà cette case");
                }
                if (a.Type == ActionType.CastSpell)
                {
                    var caster = state.Pawns.FirstOrDefault(p => p.Id == a.PawnId);
                    var spell = caster?.FindAvailableSpellById(a.SpellId);
                    if (spell == null) continue;
                    // Self-targeted dashes land on the caster's own tile and claim nothing.
                    if (spell.CasterMovesToTarget && !spell.SelfTarget && !ClaimTile(a.TargetPosition, a.PawnId))
                        return ValidationResult.Fail("Un allié occupe déjà la case du dash");
                    if (spell.Type == SpellType.Summon && !string.IsNullOrEmpty(spell.SummonPawnId))
                    {
                        // In this check the new-summon claimant is NextSummonId itself, without
                        // the "new:" prefix used in CheckFinalPositionCollisions.
                        string claimant = SpellExecutor.FindSummonToRelocate(state, caster, spell, a.TargetPosition, fp =>
                            chargedTiles.TryGetValue(fp.Id, out var charged) ? charged : fp.Position)?.Id
                            ?? SpellExecutor.NextSummonId(state, caster, spell);
                        if (ClaimTile(a.TargetPosition, claimant)) continue;
                        return ValidationResult.Fail("Un allié occupe déjà la case d'invocation");
                    }
                    continue;
                }
                if (a.Type == ActionType.Resurrect && a.HasTargetPosition)
                {
                    if (ClaimTile(a.TargetPosition, a.TargetPawnId)) continue;
                    return ValidationResult.Fail("Un allié occupe déjà la case de résurrection");
                }
            }

            // With fewer than two movers, no move can wait on another mover's tile.
            if (movers.Count < 2) return ValidationResult.Success();

            // Start map: the current tile of every moving pawn.
            var byStart = new Dictionary<Position, string>();
            // Maps each mover's start tile to its id, to detect targets that another mover has yet
            // to leave.
            foreach (var p in state.Pawns)
                if (p.IsAlive && movers.Contains(p.Id)) byStart[p.Position] = p.Id;
            var moveTargets = new Dictionary<string, Position>();
            foreach (var a in pending)
                if (a.Type == ActionType.Move) moveTargets[a.PawnId] = a.TargetPosition;

            // Fixpoint: drop movers whose target is the start tile of another remaining mover.
            var feasible = new HashSet<string>(movers);
            bool changed = true;
            // Fixpoint over the movers, with worked examples. A mover is dropped when its target
            // is the start tile of another mover still in the set. Each pass reads the set as it
            // shrinks. With A to B's tile, B to C's tile and C to a free tile, A and B are dropped
            // in the first pass and only C remains. In a two-pawn swap both are dropped, and the
            // round passes.
            while (changed && feasible.Count > 0)
            {
                changed = false;
                foreach (var id in feasible.ToList())
                {
                    if (moveTargets.TryGetValue(id, out var target) && byStart.TryGetValue(target, out var occId) && occId != id && feasible.Contains(occId))
                    { feasible.Remove(id); changed = true; }
                }
            }
            // Reached when every mover targets another mover's start tile, as in a two-pawn swap.
            if (feasible.Count == 0) return ValidationResult.Success();

            // Tiles held by any living pawn at the start of the round.
            var occupied = new HashSet<Position>();
            // Every living pawn's start tile counts as held, movers included.
            foreach (var p in state.Pawns)
                if (p.IsAlive) occupied.Add(p.Position);

            // The chain resolves when a remaining mover can still reach a free, unclaimed tile.
            foreach (var id in feasible)
            {
                var pawn = state.Pawns.FirstOrDefault(p => p.Id == id);
                if (pawn == null) continue;
                var tiles = tilesCache != null ? tilesCache.MoveTiles(state, pawn) : PathFinder.GetMoveTiles(state, pawn);
                foreach (var tile in tiles)
                {
                    if (!occupied.Contains(tile) && !claims.ContainsKey(tile))
                        return ValidationResult.Success();
                }
            }
            return ValidationResult.Fail("Ces déplacements ne peuvent pas être enchaînés");
        }

        // ── Single action validators (backward compatibility) ─────

        private ValidationResult ValidateMove(GameState state, Pawn pawn, GameAction action)
        {
            // The tile must be walkable and within the PathFinder reach set for this pawn.
            if (!state.IsValidPosition(action.TargetPosition))
                return ValidationResult.Fail("La position cible est hors du plateau");
            var moveTiles = MoveTiles(state, pawn);
            if (!moveTiles.Contains(action.TargetPosition))
                return ValidationResult.Fail($"{pawn.Name} ne peut pas atteindre cette case (chemin bloqué ou trop loin)");
            return ValidationResult.Success();
        }

        private ValidationResult ValidateSpell(GameState state, Pawn pawn, GameAction action)
        {
            if (string.IsNullOrEmpty(action.SpellId))
                return ValidationResult.Fail("Aucun sort spécifié");
            if (pawn.FindAvailableSpellById(action.SpellId) == null)
                return ValidationResult.Fail($"{pawn.Name} n'a pas accès au sort {action.SpellId}");
            // Stun blocks casting as well as Silence.
            if (pawn.HasEffect(StatusEffectType.Silence) || pawn.HasEffect(StatusEffectType.Stun))
                return ValidationResult.Fail($"{pawn.Name} est réduit au silence et ne peut pas lancer de sort");
            return ValidationResult.Success();
        }

        private ValidationResult ValidateResurrect(GameState state, Pawn reviver, GameAction action, string playerId)
        {
            // Without CanResurrectNow the failure reason depends on the case. A pawn with
            // CanResurrect gets the level reason. Otherwise it fails only while the player still
            // has a living king.
            if (!reviver.CanResurrectNow)
            {
                if (reviver.CanResurrect)
                    return ValidationResult.Fail($"{reviver.Name} doit être au niveau 3 pour ressusciter");
                if (state.Pawns.Any(p => p.PlayerId == playerId && p.IsKing && p.IsAlive))
                    return ValidationResult.Fail("Seuls les rois peuvent ressusciter");
            }
            if (reviver.HasEffect(StatusEffectType.Stun))
                return ValidationResult.Fail($"{reviver.Name} est étourdi et ne peut pas ressusciter");
            if (reviver.HasEffect(StatusEffectType.Silence))
                return ValidationResult.Fail($"{reviver.Name} est réduit au silence et ne peut pas ressusciter");
            if (string.IsNullOrEmpty(action.TargetPawnId))
                return ValidationResult.Fail("Aucun pion cible spécifié pour la résurrection");

            var deadPawn = state.Pawns.FirstOrDefault(p => p.Id == action.TargetPawnId);
            if (deadPawn == null)
                return ValidationResult.Fail("Pion cible introuvable");
            if (deadPawn.IsAlive)
                return ValidationResult.Fail($"{deadPawn.Name} n'est pas mort");
            if (deadPawn.IsSummon)
                return ValidationResult.Fail("Impossible de ressusciter une invocation");
            if (deadPawn.PlayerId != playerId)
                return ValidationResult.Fail("Impossible de ressusciter un pion ennemi");

            var player = state.Players.First(p => p.Id == playerId);
            // Same cost rule as ComputeReservedEnergyBreakdown, checked against full energy
            // without any pending reservations.
            int cost = !reviver.IsKing && reviver.CanResurrectNow ? 0 : deadPawn.RespawnCost;
            if (player.Energy < cost)
                return ValidationResult.Fail($"Pas assez d'énergie pour ressusciter {deadPawn.Name} (besoin de {cost}, disponible : {player.Energy})");

            return ValidationResult.Success();
        }

        private ValidationResult ValidateEvolve(GameState state, Pawn pawn, GameAction action, string playerId)
        {
            if (string.IsNullOrEmpty(action.TargetPawnId))
                return ValidationResult.Fail("Aucun pion cible spécifié pour l'évolution");

            var evolvingPawn = state.Pawns.FirstOrDefault(p => p.Id == action.TargetPawnId);
            if (evolvingPawn == null)
                return ValidationResult.Fail("Pion cible introuvable");
            if (!evolvingPawn.IsAlive)
                return ValidationResult.Fail($"{evolvingPawn.Name} est mort et ne peut pas évoluer");
            if (evolvingPawn.PlayerId != playerId)
                return ValidationResult.Fail("Impossible de faire évoluer un pion ennemi");
            if (evolvingPawn.IsSummon)
                return ValidationResult.Fail($"{evolvingPawn.Name} est une invocation et ne peut pas évoluer");
            // Relies on Gold being the highest EvolutionLevel value.
            if (evolvingPawn.Level >= EvolutionLevel.Gold)
                return ValidationResult.Fail($"{evolvingPawn.Name} est déjà au niveau d'évolution maximum");
            // A pawn holding any EvolvesOnCast spell can evolve only by casting it.
            if (evolvingPawn.Spells.Any(s => s.EvolvesOnCast))
                return ValidationResult.Fail($"{evolvingPawn.Name} ne peut évoluer que via son sort");

            var player = state.Players.First(p => p.Id == playerId);
            int cost = evolvingPawn.Level == EvolutionLevel.Bronze ? evolvingPawn.EvolutionCostSilver : evolvingPawn.EvolutionCostGold;
            if (evolvingPawn.IsKing || cost < 0)
                return ValidationResult.Fail($"{evolvingPawn.Name} ne peut pas évoluer");

            if (player.Energy < cost)
                return ValidationResult.Fail($"Pas assez d'énergie pour évoluer {evolvingPawn.Name} (besoin de {cost}, disponible : {player.Energy})");

            return ValidationResult.Success();
        }

        /// <summary>
        /// Whether ValidateActions also runs the chain feasibility check (CheckHumanEnterable).
        /// </summary>
        public bool EnforceHumanEnterable { get; set; } = true;
    }
}
