using System;
using System.Collections.Generic;
using System.Linq;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic
{
    public partial class TurnResolver
    {
        /// <summary>
        /// Logging happens only when a handler is assigned; null means no output.
        /// </summary>
        public static Action<string> Log;
        /// <summary>
        /// These scratch fields are reset at the start of every Resolve. One instance must not
        /// resolve two turns at the same time.
        /// </summary>
        private int _eventOrder;
        private HashSet<string> _aliveAtTurnStart;
        private HashSet<string> _duelKilledPawns;
        private HashSet<string> _displacedPawns;
        private HashSet<string> _deathsAlreadyProcessed;
        private HashSet<GameAction> _consumedChargeActions;
        private MapDefinition _sharedMap;

        /// <summary>
        /// When true, skip <see cref="MapDefinition"/> deep copy in <see cref="Resolve"/> input clone
        /// and share the definition reference (speeds simulator lookahead). Keep false for live game.
        /// </summary>
        public bool ShareMapInSimulation { get; set; }

        /// <summary>
        /// Returns the death-drop override if set, otherwise evolution-based default.
        /// </summary>
        private static int GetDeathDropAmount(Pawn pawn)
        {
            // Any value of 0 or more wins, so an override of 0 means no drop. Negative values fall
            // back to the level table (Silver gives 5).
            if (pawn.EnergyDropOverride >= 0) return pawn.EnergyDropOverride;
            return pawn.Level switch
            {
                EvolutionLevel.Bronze => 3,
                EvolutionLevel.Silver => 5,
                EvolutionLevel.Gold   => 8,
                _ => 3,
            };
        }

        /// <summary>
        /// Pickups on one tile merge. A drop of 3 landing on a pickup of 5 leaves one pickup of 8.
        /// IsFromDeath stays true once any merged drop came from a death.
        /// </summary>
        private static void AddOrStackEnergyPickup(GameState state, Position pos, int amount, bool isFromDeath)
        {
            var existing = state.EnergyPickups.Find(e => e.Position == pos);
            if (existing != null)
            {
                existing.Amount += amount;
                existing.IsFromDeath = existing.IsFromDeath || isFromDeath;
            }
            else
            {
                state.EnergyPickups.Add(new EnergyPickup { Position = pos, Amount = amount, IsFromDeath = isFromDeath });
            }
        }

        /// <summary>Shallow MapDefinition when <see cref="ShareMapInSimulation"/> is true; deep-copy before first map mutation.</summary>
        private void EnsureOwnMap(GameState s)
        {
            // Deep-copies only while the state still points at the map shared with the input.
            // After the first copy the references differ, so later calls do nothing. Call this
            // before every map mutation, or the caller's map would be changed too.
            if (s.Map != null && _sharedMap != null && ReferenceEquals(s.Map, _sharedMap))
                s.Map = s.Map.Clone();
        }

        public TurnResult Resolve(GameState state, PlayerActions player1Actions, PlayerActions player2Actions)
        {
            // Two-player shortcut; the list keeps player 1 first.
            return Resolve(state, new List<PlayerActions> { player1Actions, player2Actions });
        }

        public TurnResult Resolve(GameState state, List<PlayerActions> allPlayerActions)
        {
            // All work happens on the clone, so the caller's state keeps its values. With
            // ShareMapInSimulation the map reference is shared until EnsureOwnMap copies it.
            var newState = state.Clone(ShareMapInSimulation);
            _sharedMap = ShareMapInSimulation ? state.Map : null;
            // TurnNumber is raised on the clone only. The first-turn check further down reads the
            // input state, where 0 still means the first turn.
            newState.TurnNumber++;
            newState.Phase = GamePhase.Combat;
            var result = new TurnResult { NewState = newState };

            _eventOrder = 0;
            _duelKilledPawns = new HashSet<string>();
            _aliveAtTurnStart = new HashSet<string>();
            _displacedPawns = new HashSet<string>();
            _deathsAlreadyProcessed = new HashSet<string>();
            _consumedChargeActions = new HashSet<GameAction>();

            // Tower Defense: every slot except 0 gets infinite energy — applies to the cloned state only.
            if (newState.IsTowerDefense)
            {
                foreach (var p in newState.Players)
                {
                    // Energy is set, not added, so it is back at 9999 every turn. Slot 0 keeps its
                    // normal energy.
                    if (p.SlotIndex != 0)
                        p.Energy = 9999;
                }
            }

            // UpdateKillCounters uses this set to tell resurrected pawns apart from pawns that
            // were alive all turn.
            foreach (var pawn in newState.Pawns)
            {
                if (pawn.IsAlive)
                    _aliveAtTurnStart.Add(pawn.Id);
            }

            // Capture pawn positions at turn start for blink return location tracking.
            _spellExecutor.TurnStartPositions = newState.Pawns
                .Where(p => p.IsAlive)
                .GroupBy(p => p.Id)
                .Select(g => g.First())
                .ToDictionary(p => p.Id, p => p.Position);

            // Capture spawn position on the very first turn, before any pawn moves.
            if (state.TurnNumber == 0)
            {
                // ??= keeps a StartPosition that is already set, so only pawns without one are
                // stamped.
                foreach (var pawn in newState.Pawns)
                    pawn.StartPosition ??= pawn.Position;
            }

            // === PHASE 0a: APPLY PASSIVE EFFECTS FROM SPELLS ===
            // Passive spells that are equipped (level reached) grant their effect every turn automatically.
            EnsurePassiveSpellEffects(newState);

            // === PHASE 0b: RESTORE SHIELDS (shield_per_turn, e.g. Tank) ===
            foreach (var p in newState.Pawns.Where(p => p.IsAlive && p.ShieldPerTurn > 0))
                p.Shield = Math.Max(p.Shield, p.ShieldPerTurn);

            // === PHASE 0c: TICK STATUS EFFECTS (heal over time) ===
            TickStatusEffects(newState, result, true);

            // === PHASE 0c: PURGE ORPHANED PREDATOR MARKS ===
            ClearOrphanPredatorMarks(newState, result);
            // Orphaned bomb marks are purged together with predator marks.
            ClearOrphanBombMarks(newState, result);

            // === PHASE 0c2: SUMMON CHARGES ===
            ProcessSummonCharges(newState, allPlayerActions, result);

            // === PHASE 0d: PRE-MOVEMENT SELF-BUFFS ===
            ApplyPreMovementEffects(newState, allPlayerActions, result);

            // === PHASE 1: MOVEMENT ===
            var allMovements = allPlayerActions
                .SelectMany(pa => pa.Movements)
                .ToList();

            ApplyMovements(newState, allMovements, result);

            // === PHASE 1.5: CROWD CONTROL (tick then execute) ===
            TickCCStatusEffects(newState, result);

            // === PHASE 1.5.5: EVOLVE ACTIONS ===
            var evolveActions = allPlayerActions
                .SelectMany(pa => pa.KingActions)
                .Where(a => a.Type == ActionType.Evolve)
                .ToList();

            ExecuteEvolveActions(newState, evolveActions, result);

            // When an Evolve happened this turn, note which passive spell effects the new stats
            // grant that were NOT already present. The EvolveEvent carries the list.
            if (evolveActions.Count > 0)
            {
                // The types are snapshotted before the passive effects are ensured again.
                // EnsurePassiveSpellEffects only adds types that are missing, so the
                // after-minus-before diff is exactly what the evolution unlocked.
                var evolveEvents = result.Events.OfType<EvolveEvent>().ToList();
                // Snapshot all-status sets before passive effects are re-ensured
                var beforeTypes = new Dictionary<string, HashSet<StatusEffectType>>();
                foreach (var ev in evolveEvents)
                {
                    var evolvedPawn = newState.Pawns.FirstOrDefault(p => p.Id == ev.PawnId);
                    if (evolvedPawn != null)
                        beforeTypes[evolvedPawn.Id] = new HashSet<StatusEffectType>(evolvedPawn.StatusEffects?.Select(e => e.Type) ?? Enumerable.Empty<StatusEffectType>());
                }
                // Run the full passive effect loop (adds shields, Taunt, etc.)
                EnsurePassiveSpellEffects(newState);
                // Diff: compare after vs before per pawn
                foreach (var ev in evolveEvents)
                {
                    var evolvedPawn = newState.Pawns.FirstOrDefault(p => p.Id == ev.PawnId);
                    // A pawn without a snapshot or without effects is skipped and keeps no gained
                    // list.
                    if (evolvedPawn?.StatusEffects == null || !beforeTypes.TryGetValue(evolvedPawn.Id, out var before)) continue;
                    // The diff is by type. A type the pawn already had from another source is not
                    // reported, even if the new spell also grants it.
                    var gained = evolvedPawn.StatusEffects
                        .Where(e => !before.Contains(e.Type))
                        .Select(e => e.Type)
                        .ToList();
                    // GainedPassiveEffects is left unset when nothing new was granted.
                    if (gained.Count > 0) ev.GainedPassiveEffects = gained;
                }
            }

            // === PHASE 2: CAST SPELLS ===
            var allSpells = allPlayerActions
                .SelectMany(pa => pa.Spells)
                .ToList();

            // The same spell list goes to both passes; only the SpellDuelPhase argument differs.
            ExecuteSpells(newState, allSpells, result, SpellDuelPhase.PreDuel);

            // === PHASE 3: DEATH PROCESSING ===
            ProcessDeaths(newState, result);
            // Shadow duel scores are synced after deaths so the duels see the current survivors.
            SyncShadowDuelScores(newState);

            // === PHASE 4: DUEL (pre-end) + post-duel spells last ===
            result.Events.Add(new DuelPhaseMarkerEvent { Order = _eventOrder++, Phase = 1 });
            ResolveDuels(newState, result);
            // Deaths are processed after each step that can kill. Pawns killed earlier then drop
            // energy and are out before the next step runs.
            ProcessDeaths(newState, result);

            ExecuteSpells(newState, allSpells, result, SpellDuelPhase.PostDuel);
            ProcessDeaths(newState, result);

            // === PHASE 4b: RESET SHIELDS THAT SURVIVED THE TURN ===
            foreach (var pawn in newState.Pawns.Where(p => p.IsAlive && p.Shield > 0))
                pawn.Shield = 0;
            // Pawns with a shield_per_turn (e.g. Tank) get their shield restored.
            foreach (var pawn in newState.Pawns.Where(p => p.IsAlive && p.ShieldPerTurn > 0))
                pawn.Shield = pawn.ShieldPerTurn;

            // === PHASE 5: KINGS RESURRECTION ===
            var resurrectActions = allPlayerActions
                .SelectMany(pa => pa.KingActions)
                .Where(a => a.Type == ActionType.Resurrect)
                .ToList();

            // Resurrection comes after shields are reset. The second duel round below lets
            // resurrected pawns take part.
            ExecuteResurrectActions(newState, resurrectActions, result);

            // === PHASE 6: POST-RESURRECT DUEL ===
            SyncShadowDuelScores(newState);
            // Phase 2 marks the post-resurrect duel round; Phase 1 marked the first.
            result.Events.Add(new DuelPhaseMarkerEvent { Order = _eventOrder++, Phase = 2 });
            ResolveDuels(newState, result);
            ProcessDeaths(newState, result);

            // === PHASE 8: UPDATE TILE EFFECTS ===
            UpdateTileEffects(newState);

            // === PHASE 9: PROCESS PASSIVE AURAS (before start-of-turn auras) ===
            ProcessPassiveAuras(newState, result);

            // === PHASE 10: APPLY START-OF-TURN AURAS ===
            ApplyStartOfTurnAuras(newState, result, frostAuraOnly: false);

            // === PHASE 10b: PROCESS SUMMON AURAS ===
            ProcessSummonAuras(newState, result);

            // === PHASE 10c: PROCESS PREDATOR MARKS (source must be alive) ===
            ProcessPredatorMarks(newState, result);

            // === PHASE 11b: PARTY-INCLUSIVE START-OF-TURN AURAS ===
            ApplyStartOfTurnAuras(newState, result, frostAuraOnly: true);

            // === PHASE 12: CLEANSE AURAS ===
            ApplyCleanseAuras(newState, result);

            // === PHASE 12c: ALLY SHIELD AURAS ===
            ApplyAllyShieldAuras(newState, result);

            // === PHASE 13: COLLECT ENERGY ===
            CollectEnergy(newState, result);

            // === PHASE 14: GAIN ENERGY INCOME ===
            GainEnergyIncome(newState, result);

            // === PHASE 15: END-OF-TURN KILLS ===
            ProcessEndOfTurnKills(newState, allPlayerActions, result);

            // === PHASE 15b: PURGE ORPHANED PREDATOR MARKS ===
            ClearOrphanPredatorMarks(newState, result);
            // End-of-turn kills can remove mark sources, so orphaned marks are cleared again here.
            ClearOrphanBombMarks(newState, result);
            SyncShadowDuelScores(newState);

            // === PHASE 16: UPDATE KILL COUNTERS ===
            UpdateKillCounters(newState, result);

            // === PHASE 17: RE-APPLY PASSIVE EFFECTS ===
            EnsurePassiveSpellEffects(newState);

            // === PHASE 18: CHECK WIN CONDITION ===
            CheckWinCondition(newState, result);

            // === PHASE 19: CLEANUP ===
            CleanupExpiredEffects(newState, result);
            // Preparation = planning window before the next resolution; a decided match stays Finished.
            if (result.WinnerId == null && newState.WinnerTeamId < 0 && !newState.IsDraw)
                newState.Phase = GamePhase.Preparation;
            else
                newState.Phase = GamePhase.Finished;

            return result;
        }

        /// <summary>
        /// Handles expired PredatorMarks; when a mark's source pawn is alive, the marked pawn dies
        /// (unless invulnerable) and drops energy.
        /// </summary>
        private void ProcessPredatorMarks(GameState state, TurnResult result)
        {
            // ToList fixes the set of marked living pawns before any of them die in this loop.
            foreach (var pawn in state.Pawns.Where(p => p.IsAlive && p.HasEffect(StatusEffectType.PredatorMark)).ToList())
            {
                var marks = pawn.StatusEffects.Where(e => e.Type == StatusEffectType.PredatorMark).ToList();
                if (marks.Count == 0)
                    continue;
                var expired = marks.Where(e => e.RemainingTurns <= 0).ToList();
                if (expired.Count == 0)
                    continue;

                var killFromSource = false;
                // Any expired mark whose source is still alive is enough to kill. Several such
                // marks still give only one death.
                foreach (var mark in expired)
                {
                    var source = state.Pawns.FirstOrDefault(p => p.Id == mark.SourcePawnId);
                    if (source != null && source.IsAlive)
                        killFromSource = true;
                }

                if (killFromSource)
                {
                    // Invulnerability blocks the kill, but the expired marks are still removed
                    // below. The mark is spent either way.
                    if (pawn.HasEffect(StatusEffectType.Invulnerability))
                    {
                        result.Events.Add(new PredatorMarkBlockedEvent
                        {
                            Order = _eventOrder++,
                            PawnId = pawn.Id,
                            Position = pawn.Position,
                            Level = pawn.Level,
                        });
                    }
                    else
                    {
                        pawn.IsAlive = false;
                        // Ensure ProcessDeaths does not treat this kill as a second outcome.
                        _deathsAlreadyProcessed.Add(pawn.Id);
                        // Kings never drop energy. A drop of 0 creates no pickup.
                        var deathDrop = pawn.IsKing ? 0 : GetDeathDropAmount(pawn);
                        result.Events.Add(new DeathEvent
                        {
                            Order = _eventOrder++,
                            PawnId = pawn.Id,
                            DeathPosition = pawn.Position,
                            EnergyDropAmount = deathDrop,
                            IsPredatorMarkKill = true,
                        });
                        if (deathDrop > 0)
                            AddOrStackEnergyPickup(state, pawn.Position, deathDrop, isFromDeath: true);
                        CancelDelayedSpellsForDeadPawn(state, pawn, result);
                    }
                }

                // Only expired marks go. Marks with turns left stay for the following turns.
                pawn.StatusEffects.RemoveAll(e => e.Type == StatusEffectType.PredatorMark && e.RemainingTurns <= 0);
                // Raised once per pawn, whether the pawn was killed, blocked, or the source was
                // dead.
                result.Events.Add(new StatusEffectExpiredEvent
                {
                    Order = _eventOrder++,
                    TargetPawnId = pawn.Id,
                    EffectType = StatusEffectType.PredatorMark,
                });
            }
        }

        /// <summary>
        /// Updates the Kills counter of pawns that track kills:
        ///   +1 per damage kill, and per killed participant for a duel winner.
        /// Reset to 0 when the pawn died this turn or was not alive at turn start.
        /// </summary>
        private void UpdateKillCounters(GameState state, TurnResult result)
        {
            // Most turns have no pawn that tracks kills, so the event scan is skipped.
            if (!AnyPawnTracksKills(state))
                return;
            UpdateKillCountersCore(state, result);
        }

        /// <summary>Skips the event scan when no pawn tracks kills.</summary>
        private static bool AnyPawnTracksKills(GameState state)
        {
            foreach (var p in state.Pawns)
            {
                if (p.TracksKills)
                    return true;
            }
            return false;
        }

        /// <summary>Single pass over events.</summary>
        private void UpdateKillCountersCore(GameState state, TurnResult result)
        {
            // The dictionary is created only once a kill is credited.
            Dictionary<string, int> gained = null;
            var deadInEvents = new HashSet<string>();

            void MergeGain(string pawnId, int delta)
            {
                gained ??= new Dictionary<string, int>();
                gained[pawnId] = gained.TryGetValue(pawnId, out var cur) ? cur + delta : delta;
            }

            foreach (var evt in result.Events)
            {
                if (evt is DamageEvent dmg)
                {
                    // Explicit kill from damage spell/basic.
                    if (dmg.Killed)
                        MergeGain(dmg.SourcePawnId, 1);
                }
                else if (evt is DuelEvent duel)
                {
                    // Credit the duel winner per killed participant; mutual kills credit nobody.
                    if (!string.IsNullOrEmpty(duel.WinnerId) && !duel.BothDied)
                    {
                        // One point per participant that died. With three participants of whom two
                        // died, the winner gains 2. Without a participant list the winner gains 1.
                        if (duel.Participants != null)
                            MergeGain(duel.WinnerId, duel.Participants.Count(p => p.Died));
                        else
                            MergeGain(duel.WinnerId, 1);
                    }
                }
                else if (evt is DeathEvent death)
                {
                    deadInEvents.Add(death.PawnId);
                }
            }

            // Apply net delta or reset.
            foreach (var pawn in state.Pawns)
            {
                if (!pawn.TracksKills)
                    continue;

                // A pawn that died this turn, is dead now, or was not alive when the turn began
                // loses its count. A pawn resurrected this turn therefore starts again from zero,
                // even if it earned kills in a duel after returning.
                bool exclude = deadInEvents.Contains(pawn.Id)
                    || !pawn.IsAlive
                    || (_aliveAtTurnStart != null && !_aliveAtTurnStart.Contains(pawn.Id));

                int prev = pawn.Kills;
                // Example: a pawn with 2 kills that is credited 1 this turn goes to 3.
                int newKills = exclude ? 0 : prev + (gained != null && gained.TryGetValue(pawn.Id, out var g) ? g : 0);

                // A count of 0 is stored by removing the Kills effect rather than keeping a zero
                // entry.
                if (!pawn.IsAlive || newKills == 0)
                {
                    pawn.StatusEffects.RemoveAll(e => e.Type == StatusEffectType.Kills);
                    continue;
                }

                SetKills(pawn, newKills);

                // An event is raised only when the count changes. Duration -1 marks the count as
                // permanent.
                if (newKills != prev)
                {
                    result.Events.Add(new StatusEffectAppliedEvent
                    {
                        Order = _eventOrder++,
                        TargetPawnId = pawn.Id,
                        EffectType = StatusEffectType.Kills,
                        Value = newKills,
                        Duration = -1,
                        SourcePawnId = pawn.Id,
                    });
                }
            }
        }

        /// <summary>
        /// Keeps at most one Kills entry per pawn. An existing entry is updated in place; otherwise
        /// a new one is added with RemainingTurns -1.
        /// </summary>
        public static void SetKills(Pawn pawn, int kills)
        {
            var entry = pawn.StatusEffects.FirstOrDefault(e => e.Type == StatusEffectType.Kills);
            if (entry == null)
            {
                pawn.StatusEffects.Add(new StatusEffect
                {
                    Type = StatusEffectType.Kills,
                    Value = kills,
                    RemainingTurns = -1,
                    SourcePawnId = pawn.Id,
                });
            }
            else
            {
                entry.Value = kills;
            }
        }

        /// <summary>
        /// Idempotent: it only adds effect types that are missing. That makes it safe to call at
        /// turn start, after evolutions and again at the end of the turn.
        /// </summary>
        public static void EnsurePassiveSpellEffects(GameState state)
        {
            foreach (var pawn in state.Pawns)
            {
                if (!pawn.IsAlive) continue;

                // Restore/apply passive spell effects and grant a permanent Taunt
                // for passive AdjacentDuel spells.
                if (!pawn.HasAvailableSpell(s => s.GrantsPassiveEffect.HasValue || s.GrantsPassiveEffect2.HasValue || (s.IsPassive && s.AdjacentDuel)))
                    continue;

                foreach (var spell in pawn.AvailableSpells)
                {
                    if (!spell.GrantsPassiveEffect.HasValue && !spell.GrantsPassiveEffect2.HasValue
                        && !(spell.IsPassive && spell.AdjacentDuel))
                        continue;

                    if (spell.GrantsPassiveEffect.HasValue)
                    {
                        var effectType = spell.GrantsPassiveEffect.Value;
                        // An effect of this type from any source blocks the passive one. Its value
                        // is not replaced by GrantsPassiveEffectValue.
                        if (!pawn.HasEffect(effectType))
                        {
                            pawn.StatusEffects.Add(new StatusEffect
                            {
                                Type = effectType,
                                Value = spell.GrantsPassiveEffectValue,
                                RemainingTurns = -1,
                                SourceSpellId = spell.Id,
                                SourcePawnId = pawn.Id,
                            });
                        }
                    }

                    if (spell.GrantsPassiveEffect2.HasValue)
                    {
                        var effectType2 = spell.GrantsPassiveEffect2.Value;
                        if (!pawn.HasEffect(effectType2))
                        {
                            pawn.StatusEffects.Add(new StatusEffect
                            {
                                Type = effectType2,
                                Value = spell.GrantsPassiveEffect2Value,
                                RemainingTurns = -1,
                                SourceSpellId = spell.Id,
                                SourcePawnId = pawn.Id,
                            });
                        }
                    }
                    // One permanent Taunt with value 0, added only if the pawn has no Taunt yet.
                    if (spell.IsPassive && spell.AdjacentDuel && !pawn.HasEffect(StatusEffectType.Taunt))
                    {
                        pawn.StatusEffects.Add(new StatusEffect
                        {
                            Type = StatusEffectType.Taunt,
                            Value = 0,
                            RemainingTurns = -1,
                            SourceSpellId = spell.Id,
                            SourcePawnId = pawn.Id,
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Processes PreMovement self-buff spells. Called before movement so the casting
        /// pawns carry their self-effects for the rest of the turn.
        /// </summary>
        private void ApplyPreMovementEffects(GameState state, List<PlayerActions> allPlayerActions, TurnResult result)
        {
            // All spells are gathered here. Only non-passive spells with both
            // AppliesEffectPreMovement and EffectOnSelf are applied below.
            var preMoveSpells = allPlayerActions
                .SelectMany(pa => pa.Spells)
                .ToList();

            foreach (var action in preMoveSpells)
            {
                // A caster that is dead or missing at this point casts nothing before movement.
                var caster = state.Pawns.FirstOrDefault(p => p.Id == action.PawnId && p.IsAlive);
                if (caster == null) continue;

                var spell = caster.FindAvailableSpellById(action.SpellId);
                if (spell == null || spell.IsPassive) continue;

                if (spell.AppliesEffectPreMovement && spell.EffectOnSelf)
                {
                    Log?.Invoke($"[PreMovement] Applying self-effects of {spell.Id} to {caster.Id}");
                    ApplySelfStatusEffects(state, caster, spell, result);
                }
            }
        }

        /// <summary>
        /// The three effect slots are applied in order. _eventOrder is passed by ref so their
        /// events keep the turn's ordering.
        /// </summary>
        private void ApplySelfStatusEffects(GameState state, Pawn caster, Spell spell, TurnResult result)
        {
            if (spell.AppliedEffect.HasValue)
                _spellExecutor.ApplySingleStatusEffect(caster, spell.AppliedEffect.Value, spell.AppliedEffectValue, spell.AppliedEffectDuration, spell.Id, caster.Id, state, result, ref _eventOrder);
            if (spell.AppliedEffect2.HasValue)
                _spellExecutor.ApplySingleStatusEffect(caster, spell.AppliedEffect2.Value, spell.AppliedEffect2Value, spell.AppliedEffect2Duration, spell.Id, caster.Id, state, result, ref _eventOrder);
            if (spell.AppliedEffect3.HasValue)
                _spellExecutor.ApplySingleStatusEffect(caster, spell.AppliedEffect3.Value, spell.AppliedEffect3Value, spell.AppliedEffect3Duration, spell.Id, caster.Id, state, result, ref _eventOrder);
        }
    }
}
