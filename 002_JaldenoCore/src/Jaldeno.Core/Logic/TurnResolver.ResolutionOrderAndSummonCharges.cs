using System;
using System.Collections.Generic;
using System.Linq;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic
{
    public partial class TurnResolver
    {
        /// <summary>
        /// Gets the resolution order for a spell from the caster's pawn spell.
        /// </summary>
        private int GetSpellResolutionOrder(GameState state, GameAction action)
        {
            var pawn = state.Pawns.FirstOrDefault(p => p.Id == action.PawnId);
            var spell = pawn?.Spells.FirstOrDefault(s => s.Id == action.SpellId);
            if (spell == null)
                return 100; // Unknown spell — resolve last

            return spell.ResolutionOrder;
        }

        /// <summary>
        /// Gets the ImpactResolutionOrder for a delayed spell, computed from the caster's pawn spell template.
        /// Uses ImpactResolutionOrder so bind/channel delays preserve the spell's original resolution priority.
        /// </summary>
        private int GetImpactResolutionOrder(GameState state, PendingDelayedSpell pending)
        {
            var pawn = state.Pawns.FirstOrDefault(p => p.Id == pending.CasterId);
            var spell = pawn?.Spells.FirstOrDefault(s => s.Id == pending.SpellId);
            if (spell == null)
                return 100; // Unknown — resolve last

            return spell.ImpactResolutionOrder;
        }

        /// <summary>
        /// Gets the spell type (Damage, Heal, Support) for ordering damage before healing/buffs.
        /// </summary>
        private SpellType GetSpellType(GameState state, GameAction action)
        {
            var pawn = state.Pawns.FirstOrDefault(p => p.Id == action.PawnId);
            var spell = pawn?.Spells.FirstOrDefault(s => s.Id == action.SpellId);
            if (spell == null)
                return SpellType.Damage; // Unknown — treat as damage

            return spell.Type;
        }

        /// <summary>
        /// Gets the gold cost to resurrect a pawn, using the pawn's exact RespawnCost.
        /// </summary>
        private int GetResurrectCost(Pawn pawn)
        {
            return pawn.RespawnCost;
        }

        /// <summary>
        /// If a pre-action swap victim has Cancelled, add them to displaced set.
        /// </summary>
        private void BlockSwappedTargetSpells(GameState state, SwapEvent swapEvt)
        {
            var victim = state.Pawns.FirstOrDefault(p => p.Id == swapEvt.TargetPawnId);
            if (victim != null && victim.HasEffect(StatusEffectType.Cancelled))
            {
                _displacedPawns.Add(victim.Id);
            }
        }

        /// <summary>
        /// Applies Cancelled effect to a pawn being displaced by a Cancelled-caster spell.
        /// </summary>
        private void ApplyCancelledEffect(GameState state, DisplacementEvent displacementEvt, TurnResult result)
        {
            var pawn = state.Pawns.FirstOrDefault(p => p.Id == displacementEvt.TargetPawnId);
            if (pawn == null || !pawn.IsAlive) return;

            // Skip if already has Cancelled (don't refresh)
            if (pawn.HasEffect(StatusEffectType.Cancelled))
                return;

            ApplyStatusEffect(pawn, StatusEffectType.Cancelled, 0, 0,
                displacementEvt.SpellId, displacementEvt.CasterId, result);
        }

        /// <summary>
        /// Applies a status effect to a pawn and emits the event.
        /// Replaces existing effects of the same type, except DuelBonus (stacks)
        /// and PredatorMark (replaced per source only).
        /// </summary>
        private void ApplyStatusEffect(Pawn pawn, StatusEffectType type, int value, int duration,
            string? sourceSpellId, string? sourcePawnId, TurnResult result)
        {
            bool isDuelBonus = type == StatusEffectType.DuelBonus;

            // Exception: PredatorMark stacks from different sources
            if (type == StatusEffectType.PredatorMark)
            {
                pawn.StatusEffects.RemoveAll(e => e.Type == type && e.RemainingTurns > 0 && e.SourcePawnId == sourcePawnId);
            }
            else if (!isDuelBonus)
            {
                pawn.StatusEffects.RemoveAll(e => e.Type == type);
            }

            pawn.StatusEffects.Add(new StatusEffect
            {
                Type = type, Value = value, RemainingTurns = duration,
                SourceSpellId = sourceSpellId, SourcePawnId = sourcePawnId
            });

            result.Events.Add(new StatusEffectAppliedEvent
            {
                Order = _eventOrder++,
                TargetPawnId = pawn.Id,
                EffectType = type,
                Value = value,
                Duration = duration,
                SourceSpellId = sourceSpellId,
                SourcePawnId = sourcePawnId
            });
        }

        /// <summary>
        /// Apply passive aura effects from all pawns that have available passive spells with an applied effect.
        /// Called before spell resolution so effects are active during combat.
        /// </summary>
        private void ApplyStartOfTurnAuras(GameState state, TurnResult result, bool frostAuraOnly)
        {
            foreach (var pawn in state.Pawns)
            {
                if (!pawn.IsAlive) continue;

                if (!pawn.HasAvailableSpell(s => s.IsPassive && s.AppliedEffect.HasValue))
                    continue;

                foreach (var spell in pawn.AvailableSpells)
                {
                    if (!spell.IsPassive || !spell.AppliedEffect.HasValue)
                        continue;
                    // Filter by aura group: frost aura is applied separately
                    if (spell.RequiresEffect == StatusEffectType.Cristallisation != frostAuraOnly) continue;

                    if (spell.EffectOnSelf)
                    {
                        // Self-effect: apply effect on self.
                        // RequiresEffect is the group key, not a gate condition.
                        ApplyStatusEffect(pawn, spell.AppliedEffect.Value, spell.AppliedEffectValue, spell.AppliedEffectDuration,
                            spell.Id, pawn.Id, result);
                    }
                    else
                    {
                        // Aura: apply to enemies within range
                        int range = (spell.GrowsAuraEachTurn && spell.GrantsPassiveEffect.HasValue)
                            ? pawn.GetEffectValue(spell.GrantsPassiveEffect.Value)
                            : spell.RequiresEffect.HasValue
                                ? pawn.GetEffectValue(spell.RequiresEffect.Value)
                                : spell.Range; // use spell range as fallback
                        if (range <= 0) continue;

                        foreach (var enemy in state.Pawns)
                        {
                            if (!enemy.IsAlive) continue;
                            if (state.AreAllies(enemy.PlayerId, pawn.PlayerId)) continue;

                            if (Math.Max(Math.Abs(pawn.Position.X - enemy.Position.X),
                                         Math.Abs(pawn.Position.Y - enemy.Position.Y)) <= range)
                            {
                                ApplyStatusEffect(enemy, spell.AppliedEffect.Value, spell.AppliedEffectValue, spell.AppliedEffectDuration,
                                    spell.Id, pawn.Id, result);
                            }
                        }

                        // Grow aura each turn
                        if (spell.GrowsAuraEachTurn && spell.GrantsPassiveEffect.HasValue)
                        {
                            var growthType = spell.GrantsPassiveEffect.Value;
                            int newValue = (pawn.StatusEffects.FirstOrDefault(e => e.Type == growthType)?.Value ?? 0) + 1;
                            pawn.StatusEffects.RemoveAll(e => e.Type == growthType);
                            pawn.StatusEffects.Add(new StatusEffect
                            {
                                Type = growthType,
                                Value = newValue,
                                RemainingTurns = -1,
                                SourceSpellId = spell.Id,
                                SourcePawnId = pawn.Id
                            });
                            result.Events.Add(new StatusEffectAppliedEvent
                            {
                                Order = _eventOrder++,
                                TargetPawnId = pawn.Id,
                                EffectType = growthType,
                                Value = newValue,
                                Duration = -1,
                                SourceSpellId = spell.Id,
                                SourcePawnId = pawn.Id
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Processes summon charges: summons owned by charge-casting pawns
        /// move toward the nearest enemy king in an obstacle-aware path.
        /// </summary>
        private void ProcessSummonCharges(
            GameState state,
            List<PlayerActions> allPlayerActions,
            TurnResult result)
        {
            Log?.Invoke($"[ProcessSummonCharges] Start — {allPlayerActions.Count} player action sets");
            foreach (var pa in allPlayerActions)
            {
                var spellActions = pa.Spells.ToList();
                Log?.Invoke($"[ProcessSummonCharges] Player={pa.PlayerId}, spellActions={spellActions.Count}, allActions={pa.Actions.Count}");
                foreach (var a in pa.Actions)
                    Log?.Invoke($"  Action: Type={a.Type}, PawnId={a.PawnId}, SpellId={a.SpellId}");

                foreach (var action in spellActions)
                {
                    var caster = state.Pawns.FirstOrDefault(p => p.Id == action.PawnId);
                    if (caster == null || !caster.IsAlive)
                    {
                        Log?.Invoke($"[ProcessSummonCharges] Caster not found or dead: PawnId={action.PawnId}");
                        continue;
                    }

                    var spell = caster.FindAvailableSpellById(action.SpellId);
                    Log?.Invoke($"[ProcessSummonCharges] PawnId={action.PawnId}, SpellId={action.SpellId}, spell={spell?.Id ?? "NULL"}, IsSummonCharge={spell?.IsSummonCharge}, casterLevel={caster.Level}, availableSpells=[{string.Join(",", caster.AvailableSpells.Select(s => s.Id))}]");
                    if (spell == null || !spell.IsSummonCharge)
                        continue;

                    // Handle passive charges: skip here, handled by ProcessPassiveSummonCharges
                    if (spell.IsPassive)
                    {
                        _consumedChargeActions.Add(action);
                        continue;
                    }

                    // Pay the energy cost; skip the cast if it can't be paid
                    if (spell.EnergyCost > 0)
                    {
                        var costPlayer = state.Players.FirstOrDefault(p => p.Id == caster.PlayerId);
                        if (costPlayer == null || costPlayer.Energy < spell.EnergyCost)
                            continue;
                        costPlayer.Energy -= spell.EnergyCost;
                    }

                    result.Events.Add(new SpellCastEvent
                    {
                        Order = _eventOrder++,
                        CasterId = caster.Id,
                        SpellId = spell.Id,
                        TargetPosition = caster.Position,
                        AffectedTiles = new List<Position>(),
                        CasterPosition = caster.Position,
                        IsDelayed = false
                    });

                    // Compute all summon moves
                    var moves = ComputeSummonChargeMoves(state, allPlayerActions, caster, spell, out var target);
                    if (target == null)
                    {
                        Log?.Invoke($"[ProcessSummonCharges] No enemy target found!");
                        _consumedChargeActions.Add(action);
                        continue;
                    }

                    foreach (var move in moves)
                    {
                        move.Summon.Position = move.To;
                        result.Events.Add(new MoveEvent
                        {
                            Order = _eventOrder++,
                            PawnId = move.Summon.Id,
                            From = move.From,
                            To = move.To,
                            Path = move.Path,
                            Mobility = spell.SummonChargeMobility,
                            PlayerId = move.Summon.PlayerId
                        });
                    }

                    _consumedChargeActions.Add(action);
                }
            }

            // Handle passive summon charges (pawns whose IsPassive spell has IsSummonCharge=true)
            // These don't need the player to select an action — they trigger automatically.
            ProcessPassiveSummonCharges(state, allPlayerActions, result);
        }

        /// <summary>
        /// Process passive summon charges: pawns whose passive spell has IsSummonCharge=true.
        /// These are NOT in player actions — they trigger automatically each turn.
        /// </summary>
        private void ProcessPassiveSummonCharges(
            GameState state,
            List<PlayerActions> allPlayerActions,
            TurnResult result)
        {
            // Find pawns with passive summon charge spells
            var passiveChargePawns = state.Pawns
                .Where(p => p.IsAlive && !p.IsSummon && p.HasAvailableSpell(s => s.IsPassive && s.IsSummonCharge))
                .ToList();

            foreach (var pawn in passiveChargePawns)
            {
                var spell = pawn.FindAvailableSpell(s => s.IsPassive && s.IsSummonCharge);
                if (spell == null) continue;

                var moves = ComputeSummonChargeMoves(state, allPlayerActions, pawn, spell, out var target);
                if (target == null || moves.Count == 0) continue;

                result.Events.Add(new SpellCastEvent
                {
                    Order = _eventOrder++,
                    CasterId = pawn.Id,
                    SpellId = spell.Id,
                    TargetPosition = pawn.Position,
                    AffectedTiles = new List<Position>(),
                    CasterPosition = pawn.Position,
                    IsDelayed = false
                });

                foreach (var move in moves)
                {
                    move.Summon.Position = move.To;
                    result.Events.Add(new MoveEvent
                    {
                        Order = _eventOrder++,
                        PawnId = move.Summon.Id,
                        From = move.From,
                        To = move.To,
                        Path = move.Path,
                        Mobility = spell.SummonChargeMobility,
                        PlayerId = move.Summon.PlayerId
                    });
                }
            }
        }

        /// <summary>
        /// Pure function: compute all summon charge moves from a given game state and actions.
        /// Summons move toward the nearest enemy king via an obstacle-aware path,
        /// treating allied pawns' intended positions as blocked.
        /// Moves are sorted by distance to king (closest first), so the closest summon
        /// paths freely and further ones navigate around it.
        /// </summary>
        public static List<SummonChargeMove> ComputeSummonChargeMoves(
            GameState state,
            List<PlayerActions> allPlayerActions,
            Pawn caster,
            Spell spell,
            out Pawn? target)
        {
            var moves = new List<SummonChargeMove>();
            var friendlySummons = state.Pawns
                .Where(p => p.IsAlive && p.IsSummon && p.SummonOwnerPawnId == caster.Id)
                .ToList();
            Log?.Invoke($"[ProcessSummonCharges] Found {friendlySummons.Count} summons for caster {caster.Id}");

            var enemyKing = state.Pawns.FirstOrDefault(p =>
                p.IsKing && p.IsAlive && state.AreEnemies(p.PlayerId, caster.PlayerId));

            target = enemyKing;
            if (enemyKing == null) return moves;
            if (friendlySummons.Count == 0) return moves;

            // Build sets for positions involved in charge movement
            var summonIds = new HashSet<string>(friendlySummons.Select(s => s.Id));

            // 1) Blocked positions = intended destination (or current position) of allied non-summon pawns
            var blockedTiles = new HashSet<Position>();
            var moveDestinations = new Dictionary<string, Position>();

            foreach (var pa in allPlayerActions)
            foreach (var action in pa.Actions.Where(a => a.Type == ActionType.Move))
                moveDestinations[action.PawnId] = action.TargetPosition;

            foreach (var pa in allPlayerActions)
            foreach (var action in pa.Actions.Where(a => a.Type == ActionType.CastSpell))
            {
                var casterPawn = state.Pawns.FirstOrDefault(p => p.Id == action.PawnId);
                if (casterPawn == null || !casterPawn.IsAlive) continue;
                if (!state.AreAllies(casterPawn.PlayerId, caster.PlayerId)) continue;
                var castSpell = casterPawn.FindAvailableSpellById(action.SpellId);
                if (castSpell != null && castSpell.CasterMovesToTarget)
                    moveDestinations[casterPawn.Id] = action.TargetPosition;
            }

            foreach (var pawn in state.Pawns)
            {
                if (!pawn.IsAlive || summonIds.Contains(pawn.Id)) continue;
                if (!state.AreAllies(pawn.PlayerId, caster.PlayerId)) continue;
                if (moveDestinations.TryGetValue(pawn.Id, out var destination))
                    blockedTiles.Add(destination);
                else
                    blockedTiles.Add(pawn.Position);
            }

            foreach (var pa in allPlayerActions)
            {
                if (!state.AreAllies(pa.PlayerId, caster.PlayerId)) continue;
                foreach (var action in pa.Actions.Where(a =>
                    a.Type == ActionType.Resurrect && a.HasTargetPosition))
                    blockedTiles.Add(action.TargetPosition);
            }

            // Tiles targeted by allied summon spells: summons must not end their move there
            var chargeCastTiles = new HashSet<Position>();
            foreach (var pa in allPlayerActions)
            foreach (var action in pa.Actions.Where(a => a.Type == ActionType.CastSpell))
            {
                var casterPawn = state.Pawns.FirstOrDefault(p => p.Id == action.PawnId);
                if (casterPawn == null || !casterPawn.IsAlive) continue;
                if (!state.AreAllies(casterPawn.PlayerId, caster.PlayerId)) continue;
                var chargeSpell = casterPawn.FindAvailableSpellById(action.SpellId);
                if (chargeSpell != null && chargeSpell.Type == SpellType.Summon)
                    chargeCastTiles.Add(action.TargetPosition);
            }

            // Log for debugging
            Log?.Invoke($"[ProcessSummonCharges] EnemyKing={enemyKing.Id} at {enemyKing.Position}, blocked={blockedTiles.Count} tiles: [{string.Join(", ", blockedTiles)}]");

            // 2) BFS from king: distance for each summon's starting position
            var startDist = PathFinder.GetBfsDistances(state, enemyKing.Position, blockedTiles);

            // 3) Sort summons: closest to king first (so they path freely),
            //    then farther summons navigate around the closer ones.
            //    Tiebreak: by index of the summoning spell (descending), then by ID for determinism.
            var casterSpells = caster.AvailableSpells;
            friendlySummons = friendlySummons
                .OrderBy(p => startDist.TryGetValue(p.Position, out int d) ? d : int.MaxValue)
                .ThenByDescending(p => casterSpells.FindIndex(s =>
                    !string.IsNullOrEmpty(s.SummonPawnId) && p.Id.Contains(s.SummonPawnId)))
                .ThenBy(p => p.Id, StringComparer.Ordinal)
                .ToList();

            // 4) Per-summon pathfinding with dynamic blocking
            var dirs = new Position[]
            {
                new Position(0, 1), new Position(0, -1),
                new Position(1, 0), new Position(-1, 0)
            };

            bool isFirstChargeSummon = true;

            foreach (var summon in friendlySummons)
            {
                // If this summon's position is blocked, unblock it so BFS can reach it.
                // Only the first summon with an unblocked position reuses the initial distances;
                // otherwise distances are recomputed with the current blocked tiles.
                bool unblockSelfPosition = blockedTiles.Contains(summon.Position);
                if (unblockSelfPosition)
                    blockedTiles.Remove(summon.Position);

                var currentDist = isFirstChargeSummon && !unblockSelfPosition
                    ? startDist
                    : PathFinder.GetBfsDistances(state, enemyKing.Position, blockedTiles);
                isFirstChargeSummon = false;

                int maxSteps = spell.SummonChargeMobility;

                Log?.Invoke($"[ProcessSummonCharges] Summon {summon.Id} at {summon.Position}: reachable={currentDist.ContainsKey(summon.Position)}, bfsDist={(currentDist.ContainsKey(summon.Position) ? currentDist[summon.Position].ToString() : "N/A")}, maxSteps={maxSteps}");

                if (!currentDist.ContainsKey(summon.Position))
                {
                    Log?.Invoke($"[ProcessSummonCharges] Summon {summon.Id} at {summon.Position} NOT REACHABLE from king! Checking: isValid={state.IsValidPosition(summon.Position)}, isBlocked={blockedTiles.Contains(summon.Position)}");
                    blockedTiles.Add(summon.Position);
                    continue;
                }

                var currentPos = summon.Position;

                // Build full path step by step for animation
                var currentPath = new List<Position> { currentPos };
                for (int step = 0; step < maxSteps; step++)
                {
                    if (currentPos == enemyKing.Position) break;

                    var bestNext = currentPos;
                    int bestDist = currentDist[currentPos];
                    int bestSpace = -1; // tie-break: prefer position with most valid adjacent tiles

                    // Pass 1: find the minimum reachable distance among neighbors
                    foreach (var d in dirs)
                    {
                        var next = currentPos + d;
                        if (!currentDist.ContainsKey(next)) continue;
                        if (blockedTiles.Contains(next)) continue;
                        // Last step: must not land on a charge cast target
                        if (step == maxSteps - 1 && chargeCastTiles.Contains(next)) continue;
                        int nextDist = currentDist[next];
                        if (nextDist < bestDist)
                        {
                            // Found a closer position — reset tie-breaking
                            bestDist = nextDist;
                            bestNext = next;
                            // Count valid neighbors at this distance (more = better)
                            bestSpace = 0;
                            foreach (var nd in dirs)
                            {
                                var neigh = next + nd;
                                if (state.IsValidPosition(neigh))
                                    bestSpace++;
                            }
                        }
                        else if (nextDist == bestDist && nextDist < currentDist[currentPos])
                        {
                            // Equal to best distance: count valid neighbours
                            int space = 0;
                            foreach (var nd in dirs)
                            {
                                var neigh = next + nd;
                                if (state.IsValidPosition(neigh))
                                    space++;
                            }
                            if (space > bestSpace)
                            {
                                bestSpace = space;
                                bestNext = next;
                            }
                        }
                    }

                    Log?.Invoke($"[ProcessSummonCharges]   Step {step}: current={currentPos}, best={bestNext}, bestDist={bestDist}");
                    if (bestNext == currentPos) break; // no improvement possible
                    currentPos = bestNext;
                    currentPath.Add(currentPos);
                }

                // If we ended on a charge cast target, step back
                while (currentPath.Count > 1 && chargeCastTiles.Contains(currentPath[^1]))
                    currentPath.RemoveAt(currentPath.Count - 1);
                var finalPos = currentPath[^1];

                Log?.Invoke($"[ProcessSummonCharges] Summon {summon.Id}: destination={finalPos}, moved={finalPos != summon.Position}");
                if (finalPos != summon.Position)
                {
                    moves.Add(new SummonChargeMove
                    {
                        Summon = summon,
                        From = summon.Position,
                        To = finalPos,
                        Path = currentPath
                    });
                }

                // This summon now occupies finalPos — blocked for subsequent summons
                blockedTiles.Add(finalPos);
            }

            return moves;
        }
    }
}
