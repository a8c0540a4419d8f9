using System;
using System.Collections.Generic;
using System.Linq;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic
{
    /// <summary>
    /// Logique de résolution d'un tour.
    /// Executes simultaneous actions according to priority order.
    /// </summary>
    public partial class TurnResolver
    {
        private List<PawnSnapshot> SnapshotPawns(GameState state)
        {
            var snapshots = new List<PawnSnapshot>(state.Pawns.Count);
            foreach (var p in state.Pawns)
            {
                var effects = p.StatusEffects;
                string serialized;
                if (effects.Count == 0)
                {
                    serialized = string.Empty;
                }
                else if (effects.Count == 1)
                {
                    var e = effects[0];
                    serialized = $"{(int)e.Type}:{e.RemainingTurns}:{e.Value}";
                }
                else
                {
                    serialized = string.Join("|",
                        effects.Select(e => $"{(int)e.Type}:{e.RemainingTurns}:{e.Value}")
                               .OrderBy(s => s, StringComparer.Ordinal));
                }
                snapshots.Add(new PawnSnapshot
                {
                    Id = p.Id, Position = p.Position, Hp = p.Health,
                    IsAlive = p.IsAlive, Shield = p.Shield, Effects = serialized
                });
            }
            return snapshots;
        }

        private bool SnapshotsEqual(List<PawnSnapshot> a, List<PawnSnapshot> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i].Id != b[i].Id) return false;
                if (a[i].Position != b[i].Position) return false;
                if (a[i].Hp != b[i].Hp) return false;
                if (a[i].IsAlive != b[i].IsAlive) return false;
                if (a[i].Shield != b[i].Shield) return false;
                if (a[i].Effects != b[i].Effects) return false;
            }
            return true;
        }

        private void ExecutePhasedSimultaneous(GameState state, List<SpellEntry> entries, TurnResult result)
        {
            // Tag for simultaneous resolution.
            // Every event produced here gets this tag so the Flutter animator
            // can pause before phase 2 ONLY when this particular group of
            // simultaneous spells is being played (not for spells that merely
            // land on a previously displaced pawn — those get no tag and
            // no pause).
            var simulGroupId = "simul_" + _eventOrder;

            // ---- Prep: resolve casters and partition ----
            var prepared = new List<(SpellEntry Entry, Pawn Caster, Spell Spell, Position Target)>();

            foreach (var entry in entries)
            {
                if (entry.IsImpact)
                {
                    var caster = state.Pawns.FirstOrDefault(p => p.Id == entry.Pending.CasterId);
                    if (caster == null) continue;
                    var impactSpell = caster.Spells.FirstOrDefault(s => s.Id == entry.Pending.SpellId);
                    if (impactSpell == null) continue;
                    prepared.Add((entry, caster, impactSpell, entry.Pending.TargetPosition));
                    continue;
                }

                var action = entry.Action;
                var c = state.Pawns.FirstOrDefault(p => p.Id == action.PawnId);
                if (c == null) continue;
                if (!c.IsAlive && _duelKilledPawns.Contains(c.Id)) continue;
                if (_displacedPawns.Contains(c.Id)) continue;  // displaced by Mystic
                if (c.HasEffect(StatusEffectType.Silence) || c.HasEffect(StatusEffectType.Stun)) continue;

                var spell = action.SpellId != null
                    ? c.FindAvailableSpellById(action.SpellId) : null;
                if (spell == null || spell.IsPassive) continue;

                var origin = c.Position;
                int dist = origin.DistanceTo(action.TargetPosition);
                if (dist > spell.Range || dist < spell.MinRange) continue;

                // ---- Partition: delayed and effect-range bypass immediately ----
                if (spell.Delay > 0 || spell.KillsCasterOnImpact ||
                    spell.KillsCasterEndOfTurn || spell.DestroysEnergyTiles ||
                    spell.RemovesEffectOnSelf.HasValue || spell.EnergyCost > 0 ||
                    spell.EvolvesOnCast)
                {
                    ExecuteSingleSpellEntry(state, entry, result);
                    continue;
                }

            // Normal spell pre-move
            prepared.Add((entry, c, spell, action.TargetPosition));
            }

            // At most one entry left — nothing is simultaneous, so hand it
            // straight to single-spell execution.  No tag, no pause.
            if (prepared.Count <= 1)
            {
                foreach (var p in prepared)
                    ExecuteSingleSpellEntry(state, p.Entry, result);
                return;
            }

            // ---- Phase 1: Compute destinations ----
            var actions = new List<(Pawn Caster, Spell Spell, Position Target, Position OriginalPos,
                                    List<Position>? PlayerAffected, SpellEntry Entry)>();

            // Collect displacement spells for batch execution (handles swaps)
            var displacements = new List<(Pawn Caster, Spell Spell, Position Target)>();
            var displacementIndices = new Dictionary<int, int>(); // prepared index → displacements index
            for (int k = 0; k < prepared.Count; k++)
            {
                var (entry, caster, spell, target) = prepared[k];
                if (!entry.IsImpact && spell.Type == SpellType.Displacement)
                {
                    displacementIndices[k] = displacements.Count;
                    displacements.Add((caster, spell, target));
                }
            }

            // Origins are captured BEFORE any displacement runs.  This is the
            // whole point of the simultaneous phase: Jump's trajectory is
            // computed from the TRUE pre-state rather than from a mid-batch
            // snapshot.  Capturing up-front makes execution order
            // completely irrelevant.
            var origins = new List<Position>(prepared.Count);
            foreach (var p in prepared)
                origins.Add(p.Caster.Position);

            // Batch execute all displacements (handles swaps and confinement checks)
            var displacementResults = displacements.Count > 0
                ? _spellExecutor.ExecuteDisplacementsSimultaneous(state, displacements)
                : null;

            // Build action entries
            for (int k = 0; k < prepared.Count; k++)
            {
                var (entry, caster, spell, target) = prepared[k];

                if (entry.IsImpact)
                {
                    actions.Add((caster, spell, target, caster.Position, null, entry));
                    continue;
                }

                // Jump must see where the caster really stood when this batch
                // began — not where it is now.  Re-sampling caster.Position
                // here would let a neighbouring displacement in the same
                // batch (e.g. Echo-Location swapping the defender into the
                // jumper's tile while the jumper is also Echo-Locating) land
                // Jump onto the post-swap tile and trip the simultaneous
                // self-occupied check.
                var origin = origins[k];
                Position? dashFrom = spell.CasterMovesToTarget ? origin : null;

                SpellExecutionResult moveResult;
                if (displacementIndices.TryGetValue(k, out int dIdx))
                {
                    // Already batch-executed — use pre-computed result
                    moveResult = displacementResults![dIdx];
                }
                else
                {
                    // Non-displacement: execute now (pre-move phase)
                    moveResult = _spellExecutor.ExecuteMovementOnly(
                        state, caster, spell, target);
                }
                List<Position>? playerAffected = moveResult.AffectedTiles;

                // Emit cast event + pre-move effects.
                // All events share the same SimultaneousGroupId so the animator
                // can detect multi-event groups and pause before
                // the impact phase.
                result.Events.Add(new SpellCastEvent
                {
                    Order = _eventOrder++,
                    CasterId = caster.Id,
                    SpellId = spell.Id,
                    TargetPosition = target,
                    AffectedTiles = playerAffected,
                    CasterPosition = spell.Type == SpellType.Displacement ? origin : caster.Position,
                    IsDelayed = false,
                    DashFromPosition = dashFrom,
                    SpellAreaHeight = spell.AreaHeight,
                    SimultaneousGroupId = simulGroupId,
                    IsSimultaneousMovementPhase = true,
                });
                foreach (var ef in moveResult.Effects)
                {
                    ef.Order = _eventOrder++;
                    result.Events.Add(ef);
                    if (ef is DisplacementEvent dispEv)
                    {
                        _displacedPawns.Add(dispEv.TargetPawnId);
                        ApplyCancelledEffect(state, dispEv, result);
                    }
                    else if (ef is SwapEvent swEv)
                    {
                        BlockSwappedTargetSpells(state, swEv);
                    }
                }

                actions.Add((caster, spell, target, origin, playerAffected, entry));
            }

            // ---- Phase 2: Execute effects from final positions ----
            foreach (var (caster, spell, target, casterOrigin, playerAffected, entry) in actions)
            {
                if (entry.IsImpact)
                {
                    var impact = _spellExecutor.Execute(state, caster, spell, target);
                    result.Events.Add(new SpellImpactEvent
                    {
                        Order = _eventOrder++, CasterId = caster.Id, SpellId = spell.Id,
                        TargetPosition = target, AffectedTiles = impact.AffectedTiles,
                        CasterPosition = caster.Position,
                        SpellAreaHeight = spell.AreaHeight,
                    });
                    foreach (var e in impact.Effects)
                    {
                        e.Order = _eventOrder++;
                        result.Events.Add(e);
                    }
                    continue;
                }

                if (spell.Type == SpellType.Displacement || spell.Type == SpellType.Swap)
                    continue;

                var effectsOnly = _spellExecutor.ExecuteEffectsOnly(
                    state, caster, spell, target, playerAffected);

                result.Events.Add(new SpellCastEvent
                {
                    Order = _eventOrder++,
                    CasterId = caster.Id,
                    SpellId = spell.Id,
                    TargetPosition = target,
                    AffectedTiles = effectsOnly.AffectedTiles,
                    CasterPosition = caster.Position,
                    IsDelayed = false,
                    SpellAreaHeight = spell.AreaHeight,
                    SimultaneousGroupId = simulGroupId,
                    IsSimultaneousMovementPhase = false,
                });
                foreach (var e in effectsOnly.Effects)
                {
                    e.Order = _eventOrder++;
                    result.Events.Add(e);

                    if (e is SummonEvent summonEv)
                        _aliveAtTurnStart.Add(summonEv.SummonPawnId);
                }
            }
        }

        private void ExecuteEvolveActions(
            GameState state, List<GameAction> evolveActions, TurnResult result)
        {
            foreach (var action in evolveActions)
            {
                var targetPawn = state.Pawns.FirstOrDefault(
                    p => p.Id == (action.TargetPawnId ?? action.PawnId) && p.IsAlive);
                if (targetPawn == null || targetPawn.IsKing
                    || targetPawn.Level >= EvolutionLevel.Gold) continue;

                var player = state.Players.FirstOrDefault(p => p.Id == targetPawn.PlayerId);
                if (player == null) continue;

                int cost = targetPawn.Level == EvolutionLevel.Bronze
                    ? targetPawn.EvolutionCostSilver : targetPawn.EvolutionCostGold;
                if (cost < 0 || player.Energy < cost) continue;

                player.Energy -= cost;
                targetPawn.Level = targetPawn.Level + 1;
                targetPawn.DuelScore += 1;

                // Apply level stat bonuses for spell range/AoE changes
                if (targetPawn.Level == EvolutionLevel.Gold)
                    targetPawn.ApplyGoldSpellUpgrades();

                result.Events.Add(new EvolveEvent
                {
                    Order = _eventOrder++, PawnId = targetPawn.Id,
                    NewLevel = targetPawn.Level, EnergyCost = cost
                });
            }
        }

        private void ExecuteResurrectActions(
            GameState state, List<GameAction> resurrectActions, TurnResult result)
        {
            foreach (var action in resurrectActions)
            {
                if (action.TargetPawnId == null) continue;
                var resurrector = state.Pawns.FirstOrDefault(
                    p => p.Id == action.PawnId && p.CanResurrectNow && p.IsAlive);
                if (resurrector == null || resurrector.HasEffect(StatusEffectType.Silence)
                    || resurrector.HasEffect(StatusEffectType.Stun)
                    || _displacedPawns.Contains(resurrector.Id)) continue;

                var player = state.Players.First(p => p.Id == resurrector.PlayerId);
                var target = state.Pawns.FirstOrDefault(
                    p => p.Id == action.TargetPawnId && !p.IsAlive && p.PlayerId == resurrector.PlayerId);
                if (target == null) continue;

                bool isZombomba = resurrector.CanResurrectNow && !resurrector.IsKing;
                int cost = isZombomba ? 0 : GetResurrectCost(target);
                if (player.Energy < cost) continue;

                Position? spawnPos = action.HasTargetPosition
                    ? (resurrector.Position.DistanceTo(action.TargetPosition) <= 1
                        && state.IsValidPosition(action.TargetPosition)
                        ? (!state.GetPawnsAt(action.TargetPosition)
                            .Any(o => state.AreAllies(o.PlayerId, resurrector.PlayerId))
                            ? action.TargetPosition
                            : FindAdjacentFreePosition(state, resurrector.Position, resurrector.PlayerId))
                        : FindAdjacentFreePosition(state, resurrector.Position, resurrector.PlayerId))
                    : FindAdjacentFreePosition(state, resurrector.Position, resurrector.PlayerId);
                if (spawnPos == null) continue;

                player.Energy -= cost;
                target.IsAlive = true;
                target.Position = spawnPos.Value;
                target.StatusEffects.Clear();
                target.Shield = 0;
                target.MobilityBonus = 0;

                if (isZombomba)
                {
                    int missing = (int)EvolutionLevel.Gold - (int)target.Level;
                    if (missing > 0)
                    {
                        target.DuelScore += missing;
                        target.Level = EvolutionLevel.Gold;
                        // Store pre-mutation values so they can be restored when passive passes back
                        target.OwnSpellsBeforeMutation();
                        foreach (var spell in target.Spells)
                        {
                            spell.ApplyGoldUpgrades();
                        }
                    }

                    EnsurePassiveSpellEffects(state);
                    target.StatusEffects.Add(new StatusEffect
                    {
                        Type = StatusEffectType.Zombified, Value = 0,
                        RemainingTurns = -1, SourcePawnId = resurrector.Id
                    });
                }
                else
                {
                    int lost = (int)target.Level - 1;
                    if (lost > 0)
                    {
                        target.DuelScore -= lost;
                        target.Level = EvolutionLevel.Bronze;
                    }
                }

                result.Events.Add(new ResurrectEvent
                {
                    Order = _eventOrder++, KingId = resurrector.Id,
                    RevivedPawnId = target.Id, SpawnPosition = spawnPos.Value,
                    EnergyCost = cost
                });
            }
        }

        private void ProcessDeaths(GameState state, TurnResult result)
        {
            ProcessDeathsCore(state, result);

            // Orphan cleanup: if a Predator Mark caster is dead in
            // `state.Pawns` when we reach this point, we remove any
            // PredatorMark effects anchored to that caster.
            ClearOrphanPredatorMarks(state, result);

            // Bomb marks stay on the grid until their owner dies; once
            // the owner is dead we drop the whole slice in one go.
            ClearOrphanBombMarks(state, result);
        }

        /// <summary>
        /// Remove every <see cref="GameState.BombMarks"/> entry whose
        /// owner has just died, and emit a single
        /// <see cref="BombMarksClearedEvent"/> with the tile list so the
        /// Flutter animator can fade the tiles in unison.  Called after
        /// <see cref="ProcessDeathsCore"/> so the dead pawns are already
        /// tagged with <c>IsAlive = false</c>.
        /// </summary>
        private void ClearOrphanBombMarks(GameState state, TurnResult result)
        {
            if (state.BombMarks == null || state.BombMarks.Count == 0) return;

            // Scan by storage index; each owner whose pawn is missing or
            // dead gets one clearing event.
            int i = 0;
            while (i < state.BombMarks.Count)
            {
                string ownerId = state.BombMarks[i].OwnerPawnId;
                Pawn? owner = null;
                foreach (var p in state.Pawns)
                {
                    if (p.Id == ownerId) { owner = p; break; }
                }

                bool ownerDead = owner == null || !owner.IsAlive;
                if (!ownerDead)
                {
                    i++;
                    continue;
                }

                // Collect every mark with this owner and remove them in
                // descending order so the running index stays valid.
                var cleared = new List<Position>();
                for (int j = state.BombMarks.Count - 1; j >= 0; j--)
                {
                    if (state.BombMarks[j].OwnerPawnId != ownerId) continue;
                    cleared.Add(state.BombMarks[j].Position);
                    state.BombMarks.RemoveAt(j);
                }

                // Reverse so the emitted event lists tiles in the order
                // they were stored.
                cleared.Reverse();

                result.Events.Add(new BombMarksClearedEvent
                {
                    Order = _eventOrder++,
                    OwnerPawnId = ownerId,
                    Positions = cleared
                });

                // Restart the scan because removing entries may have
                // caused other owners' slices to shift to lower
                // indexes without us processing them this pass.
                i = 0;
            }
        }

        /// <summary>
        /// Scan every alive pawn for an orphan PredatorMark effect
        /// whose caster pawn is no longer alive.  If any are found,
        /// remove them and emit a StatusEffectExpiredEvent per affected
        /// pawn so the action log stays consistent.  Called at the
        /// end of <see cref="ProcessDeaths"/>.
        /// </summary>
        private void ClearOrphanPredatorMarks(GameState state, TurnResult result)
        {
            foreach (var victim in state.Pawns)
            {
                if (!victim.IsAlive) continue;
                var effects = victim.StatusEffects;
                bool removedAny = false;
                for (int i = effects.Count - 1; i >= 0; i--)
                {
                    var eff = effects[i];
                    if (eff.Type != StatusEffectType.PredatorMark) continue;

                    // Is the caster still alive?  Look the source up
                    // in state.Pawns by id.  If the caster is missing
                    // entirely or is currently dead, the mark has no
                    // anchor and must be removed.
                    Pawn? caster = null;
                    foreach (var p in state.Pawns)
                    {
                        if (p.Id == eff.SourcePawnId)
                        {
                            caster = p;
                            break;
                        }
                    }
                    if (caster != null && caster.IsAlive) continue;

                    effects.RemoveAt(i);
                    removedAny = true;
                }

                if (removedAny)
                {
                    result.Events.Add(new StatusEffectExpiredEvent
                    {
                        Order = _eventOrder++,
                        TargetPawnId = victim.Id,
                        EffectType = StatusEffectType.PredatorMark,
                        Position = victim.Position
                    });
                }
            }
        }

    }
}
