/*
 * Resolves spell casts and delayed spell impacts for one turn, as part of the partial
 * TurnResolver. ExecuteSpellGroup sorts entries by caster level, highest first, and splits them
 * into tiers of equal level. Each tier then runs one entry at a time, runs through phased
 * simultaneous execution, or is trial-run in both orders on cloned states before the real run.
 * ExecuteSingleSpellEntry changes the state, appends events numbered from the shared _eventOrder
 * counter, and adds pawn ids to the resolver's per-turn sets. The trial runs save and restore
 * those sets and the counter so the real run starts from the same values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic
{
    public partial class TurnResolver
    {
        /// <summary>
        /// Branches on entry.IsImpact. An impact applies a delayed spell recorded by an earlier
        /// cast. A normal entry passes a chain of checks, each of which returns silently on
        /// failure, before it is cast at once or queued with a delay.
        /// </summary>
        private void ExecuteSingleSpellEntry(GameState state, SpellEntry entry, TurnResult result)
        {
            if (entry.IsImpact)
            {
                // Delayed spell impact
                var pending = entry.Pending;
                // A missing caster or spell only logs and returns, so no impact event or effect is
                // produced for that entry.
                var caster = state.Pawns.FirstOrDefault(p => p.Id == pending.CasterId);
                if (caster == null) { Log?.Invoke($"[DelayedImpact] Caster {pending.CasterId} not found! Skipping impact for {pending.SpellId}"); return; }
                // The spell is looked up in caster.Spells, not through FindAvailableSpellById, so
                // the availability checks used at cast time do not apply at impact.
                var spell = caster.Spells.FirstOrDefault(s => s.Id == pending.SpellId);
                if (spell == null) { Log?.Invoke($"[DelayedImpact] Spell {pending.SpellId} not found on caster {caster.Id} (spells count={caster.Spells.Count})! Skipping impact"); return; }

                var actualTarget = pending.TargetPosition;
                // For these spells the impact lands where the caster stands now, not at the tile
                // recorded at cast time. For example, a caster who cast from (2,3) and then moved
                // to (4,3) is hit at (4,3).
                if (spell.ResolvesAtCasterPosition)
                    actualTarget = caster.Position;

                // Captured before Execute because the impact may itself kill the caster, and the
                // KillsCasterOnImpact check below needs to know whether the caster was alive going
                // in.
                var casterWasAliveBeforeImpact = caster.IsAlive;
                var impactResult = _spellExecutor.Execute(state, caster, spell, actualTarget);

                // Added before the effect events so the impact comes first in event order.
                // CasterPosition is read after Execute, so it reflects any movement the spell
                // caused.
                result.Events.Add(new SpellImpactEvent
                {
                    Order = _eventOrder++,
                    CasterId = pending.CasterId,
                    SpellId = pending.SpellId,
                    TargetPosition = actualTarget,
                    AffectedTiles = impactResult.AffectedTiles,
                    CasterPosition = caster.Position,
                    SpellAreaHeight = spell.AreaHeight
                });

                foreach (var effect in impactResult.Effects)
                {
                    // Each effect is renumbered from the shared counter, replacing whatever Order
                    // the executor gave it, so events stay in one increasing sequence.
                    effect.Order = _eventOrder++;
                    result.Events.Add(effect);
                }

                Log?.Invoke($"[DelayedImpact] {spell.Id}: KillsCasterOnImpact={spell.KillsCasterOnImpact}, caster.IsAlive={caster.IsAlive}, DestroysEnergyTiles={spell.DestroysEnergyTiles}, map null={state.Map == null}");
                if (spell.KillsCasterOnImpact)
                {
                    // A death is emitted if the caster is still alive, or if it was alive before
                    // the impact and no death has been recorded for it yet. A caster that was
                    // already dead before the impact produces no second DeathEvent.
                    if (caster.IsAlive || (casterWasAliveBeforeImpact && !_deathsAlreadyProcessed.Contains(caster.Id)))
                    {
                        caster.IsAlive = false;
                        // Recording the id here keeps other death handling that checks
                        // _deathsAlreadyProcessed from emitting a second DeathEvent for this pawn.
                        _deathsAlreadyProcessed.Add(caster.Id);

                        result.Events.Add(new DeathEvent
                        {
                            Order = _eventOrder++,
                            PawnId = caster.Id,
                            DeathPosition = caster.Position,
                            EnergyDropAmount = 0
                        });
                    }
                }

                // The impact path destroys the energy tile at the impact tile. The direct-cast
                // path further down uses the caster's own tile instead.
                if (spell.DestroysEnergyTiles && state.Map != null)
                {
                    var explosionTile = actualTarget;
                    Log?.Invoke($"[Kamikaze] DestroysEnergyTiles check at {explosionTile}, EnergyLocations: [{string.Join(", ", state.Map.EnergySpawnLocations)}], caster alive={caster.IsAlive}, casterPos={caster.Position}");
                    if (state.Map.EnergySpawnLocations.Contains(explosionTile))
                    {
                        EnsureOwnMap(state);
                        state.Map.EnergySpawnLocations.Remove(explosionTile);
                        state.Map.SetTile(explosionTile.X, explosionTile.Y, TileType.Normal);
                        // Remove the remaining energy output at this tile, but keep
                        // any stored/captured chunk on the beacon for another spawn.
                        var existing = state.EnergyPickups.FirstOrDefault(e => e.Position.Equals(explosionTile));
                        if (existing != null)
                        {
                            // Only one tile's worth of energy is removed. For example, a pickup of
                            // 15 with EnergyTileValue 10 keeps 5, while a pickup of exactly 10
                            // drops to 0 and is removed.
                            existing.Amount -= state.Map.EnergyTileValue;
                            if (existing.Amount <= 0)
                                state.EnergyPickups.Remove(existing);
                        }
                        result.Events.Add(new EnergyTileDestroyedEvent
                        {
                            Order = _eventOrder++,
                            Position = explosionTile,
                            SourcePawnId = pending.CasterId,
                            SourceSpellId = spell.Id
                        });
                    }
                }
            }
            else
            {
                var action = entry.Action;

                // Normal spell cast
                var caster = state.Pawns.FirstOrDefault(p => p.Id == action.PawnId);
                // Entries without a caster or a spell id are dropped without an event or a log.
                if (caster == null || action.SpellId == null) return;

                // A dead caster is skipped here only when it is listed in _duelKilledPawns. Other
                // dead casters go on to the checks below.
                if (!caster.IsAlive && _duelKilledPawns.Contains(caster.Id))
                    return;

                // Skip spells from pawns that were displaced this turn — they cancelled
                // their action and should not cast from their old position.
                if (_displacedPawns.Contains(caster.Id))
                    return;

                // Silence or Stun stops the cast before any energy is spent.
                if (caster.HasEffect(StatusEffectType.Silence) || caster.HasEffect(StatusEffectType.Stun))
                    return;

                // Only spells that FindAvailableSpellById returns can be cast. On a miss, the log
                // lists the caster's level, effects and full spell list to show why the spell was
                // unavailable.
                var spell = caster.FindAvailableSpellById(action.SpellId);
                if (spell == null)
                {
                    Log?.Invoke($"[ExecuteSingleSpellEntry] Spell '{action.SpellId}' not in AvailableSpells for {caster.Id} (level={caster.Level}, effects=[{string.Join(",", caster.StatusEffects.Select(e => $"{e.Type}={e.Value}"))}], allSpells=[{string.Join(",", caster.Spells.Select(s => s.Id))}])");
                    return;
                }
                if (spell.IsPassive) return;

                // A self-targeted spell always measures a distance of 0, so it fails the range
                // check only when MinRange is above 0.
                var target = spell.SelfTarget ? caster.Position : action.TargetPosition;

                var dist = caster.Position.DistanceTo(target);
                // Both bounds are inclusive. With MinRange 2 and Range 5, distances 2 to 5 are
                // accepted and distances 1 or 6 are rejected.
                if (dist > spell.Range || dist < spell.MinRange) return;

                // The cost is charged to the caster's owning player before the spell takes effect.
                // A missing player or too little energy cancels the cast with no event.
                if (spell.EnergyCost > 0)
                {
                    var costPlayer = state.Players.FirstOrDefault(p => p.Id == caster.PlayerId);
                    if (costPlayer == null || costPlayer.Energy < spell.EnergyCost)
                        return;
                    costPlayer.Energy -= spell.EnergyCost;
                }

                var delay = spell.Delay;

                // A delay of zero or less resolves at once in one of three ways: removing an
                // effect from the caster, evolving, or a normal execution through the spell
                // executor.
                if (delay <= 0)
                {
                    // Nothing is emitted unless the caster actually has the effect. When it does,
                    // every instance of that effect type is removed at once.
                    if (spell.RemovesEffectOnSelf.HasValue)
                    {
                        var effectType = spell.RemovesEffectOnSelf.Value;
                        if (caster.HasEffect(effectType))
                        {
                            caster.StatusEffects.RemoveAll(e => e.Type == effectType);

                            result.Events.Add(new SpellCastEvent
                            {
                                Order = _eventOrder++,
                                CasterId = caster.Id,
                                SpellId = spell.Id,
                                TargetPosition = caster.Position,
                                AffectedTiles = new List<Position> { caster.Position },
                                CasterPosition = caster.Position,
                                IsDelayed = false
                            });

                            result.Events.Add(new StatusEffectExpiredEvent
                            {
                                Order = _eventOrder++,
                                TargetPawnId = caster.Id,
                                EffectType = effectType,
                                SourceSpellId = spell.Id,
                                Position = caster.Position
                            });
                        }
                    }
                    else if (spell.EvolvesOnCast)
                    {
                        // Emitted before HandleEvolvesOnCast so the cast event comes before any
                        // events that method adds.
                        result.Events.Add(new SpellCastEvent
                        {
                            Order = _eventOrder++,
                            CasterId = caster.Id,
                            SpellId = spell.Id,
                            TargetPosition = caster.Position,
                            AffectedTiles = new List<Position> { caster.Position },
                            CasterPosition = caster.Position,
                            IsDelayed = false
                        });

                        HandleEvolvesOnCast(state, caster, spell, result);
                    }
                    else
                    {
                        // For dash spells the starting tile is captured before Execute, because
                        // the spell can move the caster and CasterPosition in the event is read
                        // afterward.
                        var dashFrom = spell.CasterMovesToTarget ? caster.Position : (Position?)null;
                        var casterWasAlive = caster.IsAlive;
                        // Execute both changes state and returns the affected tiles plus effect
                        // events, which are appended below in the order returned.
                        var spellResult = _spellExecutor.Execute(state, caster, spell, target);

                        result.Events.Add(new SpellCastEvent
                        {
                            Order = _eventOrder++,
                            CasterId = caster.Id,
                            SpellId = spell.Id,
                            TargetPosition = target,
                            AffectedTiles = spellResult.AffectedTiles,
                            CasterPosition = caster.Position,
                            IsDelayed = false,
                            DashFromPosition = dashFrom,
                            SpellAreaHeight = spell.AreaHeight
                        });

                        foreach (var effect in spellResult.Effects)
                        {
                            effect.Order = _eventOrder++;
                            result.Events.Add(effect);

                            // Summoned pawns are added to _aliveAtTurnStart so that set also
                            // contains pawns created during the turn.
                            if (effect is SummonEvent summonEvt)
                                _aliveAtTurnStart.Add(summonEvt.SummonPawnId);

                            if (effect is DisplacementEvent dispEvt)
                            {
                                // Marking the target as displaced makes the _displacedPawns check
                                // at the top skip that pawn's own cast if it resolves later this
                                // turn.
                                _displacedPawns.Add(dispEvt.TargetPawnId);
                                ApplyCancelledEffect(state, dispEvt, result);
                            }
                            // Block displaced pawns from casting spells this turn
                            else if (effect is SwapEvent swapEvt)
                            {
                                // Swap events go to BlockSwappedTargetSpells instead of the
                                // displaced set.
                                BlockSwappedTargetSpells(state, swapEvt);
                            }
                        }

                        // Energy tile destruction (for direct execution spells)
                        if (spell.DestroysEnergyTiles && state.Map != null)
                        {
                            // Read after Execute, so for a dash spell this is the tile the caster
                            // ended on, not where it started.
                            var casterTile = caster.Position;
                            if (state.Map.EnergySpawnLocations.Contains(casterTile))
                            {
                                EnsureOwnMap(state);
                                state.Map.EnergySpawnLocations.Remove(casterTile);
                                state.Map.SetTile(casterTile.X, casterTile.Y, TileType.Normal);
                                // Remove the remaining energy output at this tile, but keep
                                // any stored/captured chunk on the beacon for another spawn.
                                var existing = state.EnergyPickups.FirstOrDefault(e => e.Position.Equals(casterTile));
                                if (existing != null)
                                {
                                    existing.Amount -= state.Map.EnergyTileValue;
                                    if (existing.Amount <= 0)
                                        state.EnergyPickups.Remove(existing);
                                }

                                result.Events.Add(new EnergyTileDestroyedEvent
                                {
                                    Order = _eventOrder++,
                                    Position = casterTile,
                                    SourcePawnId = caster.Id,
                                    SourceSpellId = spell.Id
                                });
                            }
                        }

                        // KillsCasterOnImpact fallback for direct-execution casts (shouldn't normally happen with delay)
                        if (spell.KillsCasterOnImpact)
                        {
                            // Same guard as the impact path. It also cancels the caster's other
                            // delayed spells, because the caster dies immediately.
                            if (caster.IsAlive || (casterWasAlive && !_deathsAlreadyProcessed.Contains(caster.Id)))
                            {
                                caster.IsAlive = false;
                                _deathsAlreadyProcessed.Add(caster.Id);

                                result.Events.Add(new DeathEvent
                                {
                                    Order = _eventOrder++,
                                    PawnId = caster.Id,
                                    DeathPosition = caster.Position,
                                    EnergyDropAmount = 0
                                });

                                CancelDelayedSpellsForDeadPawn(state, caster, result);
                            }
                        }

                        // KillsCasterEndOfTurn fallback for direct-execution casts
                        if (spell.KillsCasterEndOfTurn && caster.IsAlive
                            && !caster.HasEffect(StatusEffectType.PendingExplosion))
                        {
                            // Added only while the caster is alive and has no PendingExplosion
                            // yet, so repeated casts never stack the effect. The effect and its
                            // event both carry -1 so they agree.
                            caster.StatusEffects.Add(new StatusEffect
                            {
                                Type = StatusEffectType.PendingExplosion,
                                Value = 0,
                                RemainingTurns = -1,
                                SourceSpellId = spell.Id,
                                SourcePawnId = caster.Id
                            });

                            result.Events.Add(new StatusEffectAppliedEvent
                            {
                                Order = _eventOrder++,
                                TargetPawnId = caster.Id,
                                EffectType = StatusEffectType.PendingExplosion,
                                Duration = -1,
                                SourceSpellId = spell.Id,
                                SourcePawnId = caster.Id
                            });
                        }
                    }
                }
                else
                {
                    // Safety: prevent duplicate delayed spells (shouldn't happen but guards server validation gaps)
                    if (spell.KillsCasterOnImpact && state.PendingDelayedSpells.Any(p =>
                        p.CasterId == caster.Id && p.SpellId == spell.Id))
                    {
                        // A kamikaze spell that is already pending for this caster is not queued
                        // twice. The energy spent above is not given back.
                        Log?.Invoke($"[Spell] Skipping duplicate kamikaze cast: {caster.Id} already has pending {spell.Id}");
                        return;
                    }
                    // These tiles only feed the cast event. They use the caster's current position
                    // and action.TargetPosition, and tiles outside the state are filtered out. The
                    // real tiles are computed by Execute when the impact resolves.
                    var affectedTiles = SpellExecutor.GetAffectedTiles(spell, caster.Position, action.TargetPosition)
                        .Where(state.IsValidPosition)
                        .ToList();

                    result.Events.Add(new SpellCastEvent
                    {
                        Order = _eventOrder++,
                        CasterId = caster.Id,
                        SpellId = spell.Id,
                        TargetPosition = action.TargetPosition,
                        AffectedTiles = affectedTiles,
                        CasterPosition = caster.Position,
                        IsDelayed = true,
                        IsTargetHidden = spell.HideTargetOnCast,
                        SpellAreaHeight = spell.AreaHeight
                    });

                    // The impact branch reads the same CasterId, SpellId and TargetPosition fields
                    // from entry.Pending. TurnsRemaining starts at the spell's delay.
                    state.PendingDelayedSpells.Add(new PendingDelayedSpell
                    {
                        CasterId = caster.Id,
                        SpellId = spell.Id,
                        TargetPosition = action.TargetPosition,
                        TurnsRemaining = delay,
                        CasterPosition = caster.Position,
                        IsTargetHidden = spell.HideTargetOnCast
                    });

                    // Kamikaze countdown
                    if (spell.KillsCasterOnImpact)
                    {
                        // The countdown lasts exactly as many turns as the delay. A spell with
                        // delay 2 gives the caster a 2-turn countdown of its own type, or
                        // KamikazeCountdown if it sets none.
                        var countdownEffectType = spell.CountdownEffectType ?? StatusEffectType.KamikazeCountdown;
                        var kamikazeCountdown = new StatusEffect
                        {
                            Type = countdownEffectType,
                            Value = 0,
                            RemainingTurns = delay,
                            SourceSpellId = spell.Id,
                            SourcePawnId = caster.Id
                        };
                        caster.StatusEffects.Add(kamikazeCountdown);

                        result.Events.Add(new StatusEffectAppliedEvent
                        {
                            Order = _eventOrder++,
                            TargetPawnId = caster.Id,
                            EffectType = countdownEffectType,
                            Value = 0,
                            Duration = delay,
                            SourceSpellId = spell.Id,
                            SourcePawnId = caster.Id
                        });
                    }

                    // Self effects are applied here only for delayed casts. The immediate path
                    // leaves them to the spell executor.
                    if (spell.EffectOnSelf)
                    {
                        ApplySelfStatusEffects(state, caster, spell, result);
                    }
                }
            }
        }

        /// <summary>
        /// Levels are read from the current state, and entries whose pawn cannot be found count as
        /// level 0, so they sort last. List.Sort is not stable, so entries of equal level may not
        /// keep their incoming order.
        /// </summary>
        private void ExecuteSpellGroup(GameState state, List<SpellEntry> group, TurnResult result)
        {
            // Sort group by pawn level descending (higher level plays first)
            group.Sort((a, b) =>
            {
                var levelA = GetEntryPawnLevel(state, a);
                var levelB = GetEntryPawnLevel(state, b);
                return levelB.CompareTo(levelA); // descending
            });

            // Process sub-groups by level (same level tier gets phased simulation)
            int idx = 0;
            // Walks the sorted list in runs of equal level. For example, levels [3,3,1] give a
            // first tier of two entries and then a tier of one.
            while (idx < group.Count)
            {
                int subStart = idx;
                var level = GetEntryPawnLevel(state, group[idx]);
                while (idx < group.Count && GetEntryPawnLevel(state, group[idx]) == level)
                    idx++;

                int subCount = idx - subStart;
                // Dispatch per tier: a single entry runs directly, and a tier where every entry
                // casts the same spell from the same pawn-id prefix runs in order. Two non-impact
                // displacement casts go straight to phased execution. Any other pair of non-impact
                // entries is trial-run in both orders. Everything else, including any pair that
                // contains an impact, is phased.
                if (subCount == 1)
                {
                    // Single pawn at this level — just execute
                    ExecuteSingleSpellEntry(state, group[subStart], result);
                }
                else if (IsSameSpellSamePlayerGroup(group, subStart, subCount))
                {
                    // Multiple units of the same player casting the same spell:
                    // resolve sequentially in sorted order
                    // so they don't cancel each other out with simultaneous hits.
                    for (int i = subStart; i < subStart + subCount; i++)
                        ExecuteSingleSpellEntry(state, group[i], result);
                }
                else
                {
                    // Check for headbutt exchange (2 entries that can produce body swap)
                    if (subCount == 2 && !group[subStart].IsImpact && !group[subStart+1].IsImpact
                        && IsDisplacementEntry(state, group[subStart])
                        && IsDisplacementEntry(state, group[subStart+1]))
                    {
                        // Both are displacement spells — likely headbutt exchange.
                        // Bypass simulation entirely and use phased execution directly.
                        ExecutePhasedSimultaneous(state,
                            new List<SpellEntry> { group[subStart], group[subStart+1] }, result);
                    }
                    else if (subCount == 2 && !group[subStart].IsImpact && !group[subStart+1].IsImpact)
                    {
                        // True simultaneous: multiple pawns at same level acting at the same time.
                        // Test both orderings — if results match, execute normally;
                        // otherwise fall back to phased execution for order independence.
                        TrySimulateAndExecute(state, group[subStart], group[subStart+1], result);
                    }
                    else
                    {
                        // 3+ entries at the same level → always phased
                        var subgroup = group.GetRange(subStart, subCount);
                        // GetRange copies the tier into a new list, so the phased step gets only
                        // this tier's entries.
                        ExecutePhasedSimultaneous(state, subgroup, result);
                    }
                }
            }
        }

        /// <summary>
        /// Compares the text before the first underscore of each pawn id. For example, "p1_a" and
        /// "p1_b" match, while "p1_a" and "p2_a" do not. Any impact entry, null action, id without
        /// an underscore, or id starting with one makes the whole tier fail.
        /// </summary>
        private bool IsSameSpellSamePlayerGroup(List<SpellEntry> group, int start, int count)
        {
            if (count < 2) return false;
            string spellId = null, playerPrefix = null;
            for (int i = 0; i < count; i++)
            {
                var entry = group[start + i];
                if (entry.IsImpact || entry.Action == null) return false;
                var pawnId = entry.Action.PawnId;
                if (string.IsNullOrEmpty(pawnId)) return false;
                var underscore = pawnId.IndexOf('_');
                if (underscore <= 0) return false;
                var prefix = pawnId.Substring(0, underscore);
                if (i == 0)
                {
                    spellId = entry.Action.SpellId;
                    playerPrefix = prefix;
                }
                else if (entry.Action.SpellId != spellId || prefix != playerPrefix)
                {
                    return false;
                }
            }
            // If the first entry had a null or empty spell id, every entry matched that value, so
            // the tier is still rejected.
            return !string.IsNullOrEmpty(spellId);
        }

        private bool IsDisplacementEntry(GameState state, SpellEntry entry)
        {
            // Like the impact branch, this looks in caster.Spells rather than the available
            // spells. A missing caster or spell counts as not a displacement.
            if (entry.IsImpact || entry.Action?.SpellId == null) return false;
            var caster = state.Pawns.FirstOrDefault(p => p.Id == entry.Action.PawnId);
            var spell = caster?.Spells.FirstOrDefault(s => s.Id == entry.Action.SpellId);
            return spell != null && spell.Type == SpellType.Displacement;
        }

        private int GetEntryPawnLevel(GameState state, SpellEntry entry)
        {
            // Impact entries are ranked by their caster's current level. A missing id or pawn
            // gives 0.
            var pawnId = entry.IsImpact ? entry.Pending?.CasterId : entry.Action?.PawnId;
            if (pawnId == null) return 0;
            var pawn = state.Pawns.FirstOrDefault(p => p.Id == pawnId);
            return pawn != null ? (int)pawn.Level : 0;
        }

        /// <summary>
        /// Simulate both orderings of a 2-entry same-level group.
        /// If simulation A (entryA first) and simulation B (entryB first) produce
        /// identical pawn states, the spell is naturally order-independent — execute normally.
        /// Otherwise, fall back to phased execution for deterministic simultaneous order.
        /// </summary>
        private void TrySimulateAndExecute(GameState state, SpellEntry entryA, SpellEntry entryB, TurnResult result)
        {
            // The event counter and the resolver sets are saved because ExecuteSingleSpellEntry
            // advances or adds to both during each trial run. The trial results resultA and
            // resultB are thrown away; only the pawn snapshots are compared.
            int eventOrderBeforeSim = _eventOrder;
            var resolverSnapshot = SaveResolverSets();

            // Simulation A: A first, then B
            var stateA = state.Clone();
            var resultA = new TurnResult { NewState = stateA };
            ExecuteSingleSpellEntry(stateA, entryA, resultA);
            ExecuteSingleSpellEntry(stateA, entryB, resultA);
            var simA = SnapshotPawns(stateA);

            // Restoring here makes run B start with the same sets that run A started with.
            RestoreResolverSets(resolverSnapshot);

            // Simulation B: B first, then A
            var stateB = state.Clone();
            var resultB = new TurnResult { NewState = stateB };
            ExecuteSingleSpellEntry(stateB, entryB, resultB);
            ExecuteSingleSpellEntry(stateB, entryA, resultB);
            var simB = SnapshotPawns(stateB);

            RestoreResolverSets(resolverSnapshot);

            // Reset the event counter to pre-simulation
            _eventOrder = eventOrderBeforeSim;

            if (SnapshotsEqual(simA, simB))
            {
                // Natural determinism — same result either way. Execute normally.
                ExecuteSingleSpellEntry(state, entryA, result);
                // With matching outcomes, the real run uses A-then-B order on the real state.
                ExecuteSingleSpellEntry(state, entryB, result);
            }
            else
            {
                // Order-dependent — use phased execution for deterministic simultaneous order
                ExecutePhasedSimultaneous(state, new List<SpellEntry> { entryA, entryB }, result);
            }
        }

        private (HashSet<string>, HashSet<string>, HashSet<string>, HashSet<string>) SaveResolverSets()
        {
            // The tuple order of alive, duel-killed, displaced and deaths must match the Item1 to
            // Item4 order in RestoreResolverSets.
            return (Copy(_aliveAtTurnStart), Copy(_duelKilledPawns), Copy(_displacedPawns), Copy(_deathsAlreadyProcessed));
        }

        private void RestoreResolverSets((HashSet<string>, HashSet<string>, HashSet<string>, HashSet<string>) s)
        {
            // Copying again, instead of assigning the saved sets, keeps the saved tuple unchanged.
            // Without this, run B's additions would end up in the saved sets, and the second
            // restore would not return to the pre-trial values.
            _aliveAtTurnStart = Copy(s.Item1);
            _duelKilledPawns = Copy(s.Item2);
            _displacedPawns = Copy(s.Item3);
            _deathsAlreadyProcessed = Copy(s.Item4);
        }

        /// <summary>
        /// Returns a new set with the same elements, or null for null, so restoring keeps a null
        /// field null.
        /// </summary>
        private static HashSet<string> Copy(HashSet<string> h) => h != null ? new HashSet<string>(h) : null;
    }
}
