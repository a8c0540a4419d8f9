using System;
using System.Collections.Generic;
using System.Linq;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic
{
    /// <summary>
    /// Resolves a full turn: commands → movement → spells → duels → death
    /// </summary>
    public partial class TurnResolver
    {
        public bool ComputeMovePaths { get; set; } = true;

        private readonly DuelCalculator _duelCalculator = new DuelCalculator();
        private readonly SpellExecutor _spellExecutor = new SpellExecutor();

        // Crowd-control status effects
        private static readonly HashSet<StatusEffectType> CCEffectTypes = new HashSet<StatusEffectType>
        {
            StatusEffectType.Paralysis,
            StatusEffectType.Freeze,
            StatusEffectType.Immobile,
            StatusEffectType.Silence,
            StatusEffectType.Stun
        };

        /// <summary>
        /// Apply aura effects to adjacent enemies from active summons.
        /// KILL summon: kills the enemy (kings take 1 damage); a shield absorbs the hit instead.
        /// PARALYZE summon: applies Immobile (1 round).
        /// </summary>
        private void ProcessSummonAuras(GameState state, TurnResult result)
        {
            var activeSummons = state.Pawns
                .Where(p => p.IsAlive && p.IsSummon)
                .ToList();

            if (activeSummons.Count == 0) return;

            foreach (var summon in activeSummons)
            {
                // Find the owner pawn to get summon aura type from spells
                var owner = state.Pawns.FirstOrDefault(p => p.Id == summon.SummonOwnerPawnId);
                if (owner == null) continue;

                var auraType = SummonAuraType.None;
                // The spell's SummonPawnId is now just the prefab name (e.g., "SummonShadow").
                // Summon IDs are "{playerId}_SummonShadow_{counter}".
                // Strip the player prefix and counter to get the base key for matching.
                string summonBaseKey = summon.Id.Substring(summon.PlayerId.Length + 1); // strip {playerId}_
                int lastUnderscore = summonBaseKey.LastIndexOf('_');
                string spellSummonId;
                if (lastUnderscore > 0 && int.TryParse(summonBaseKey.Substring(lastUnderscore + 1), out _))
                    spellSummonId = summonBaseKey.Substring(0, lastUnderscore);
                else
                    spellSummonId = summonBaseKey;
                foreach (var spell in owner.Spells)
                {
                    if (spell.SummonPawnId == spellSummonId || spell.SummonPawnId == summonBaseKey)
                    {
                        auraType = spell.SummonAuraType;
                        break;
                    }
                }

                if (auraType == SummonAuraType.None) continue;

                var affectedIds = new List<string>();

                // Find adjacent enemies
                foreach (var enemy in state.Pawns)
                {
                    if (!enemy.IsAlive) continue;
                    if (state.AreAllies(enemy.PlayerId, summon.PlayerId)) continue;

                    int dx = Math.Abs(summon.Position.X - enemy.Position.X);
                    int dy = Math.Abs(summon.Position.Y - enemy.Position.Y);
                    bool adjacent = Math.Max(dx, dy) == 1; // Chebyshev distance = 1

                    if (!adjacent) continue;

                    if (auraType == SummonAuraType.Paralyze)
                    {
                        ApplyStatusEffect(enemy, StatusEffectType.Immobile, 0, 1, "summon_aura", summon.Id, result);
                        affectedIds.Add(enemy.Id);
                    }
                    else if (auraType == SummonAuraType.Kill)
                    {
                        // Kill summon: shield absorbs the hit, otherwise the enemy is killed
                        if (enemy.HasEffect(StatusEffectType.Invulnerability))
                            continue;
                        if (enemy.Shield > 0)
                        {
                            enemy.Shield -= 1;
                            result.Events.Add(new DamageEvent
                            {
                                Order = _eventOrder++,
                                TargetPawnId = enemy.Id,
                                SourceSpellId = "summon_aura",
                                SourcePawnId = summon.Id,
                                ShieldAbsorbed = true,
                                Killed = false
                            });
                        }
                        else
                        {
                            // King: takes 1 damage instead of dying outright
                            if (enemy.IsKing)
                            {
                                enemy.Health -= 1;
                                if (enemy.Health <= 0) enemy.IsAlive = false;
                            }
                            else
                            {
                                enemy.IsAlive = false; // Pawn killed
                            }
                            result.Events.Add(new DamageEvent
                            {
                                Order = _eventOrder++,
                                TargetPawnId = enemy.Id,
                                SourceSpellId = "summon_aura",
                                SourcePawnId = summon.Id,
                                ShieldAbsorbed = false,
                                Killed = !enemy.IsAlive || enemy.Health <= 0
                            });
                            affectedIds.Add(enemy.Id);
                        }
                    }
                }

                if (affectedIds.Count > 0)
                {
                    result.Events.Add(new SummonAuraEvent
                    {
                        Order = _eventOrder++,
                        SummonPawnId = summon.Id,
                        AuraType = auraType.ToString(),
                        AffectedPawnIds = affectedIds
                    });
                }
            }

            ProcessDeaths(state, result); // Process any kills from aura
        }

        /// <summary>
        /// Handle passive-like actions that fire on any spell cast:
        /// - EVOLVES: gain +1 level immediately when the ability is cast
        /// - EffectOnSelf: apply status effect to caster (e.g., Invulnerability)
        /// </summary>
        private void HandleEvolvesOnCast(GameState state, Pawn caster, Spell spell, TurnResult result)
        {
            if (caster.Level < EvolutionLevel.Gold)
            {
                caster.Level = caster.Level + 1;
                result.Events.Add(new EvolveEvent
                {
                    Order = _eventOrder++,
                    PawnId = caster.Id,
                    NewLevel = caster.Level,
                    EnergyCost = 0 // Free, immediate evolution
                });
            }

            // Apply EffectOnSelf (e.g., Invulnerability)
            if (spell.AppliedEffect.HasValue && spell.EffectOnSelf)
            {
                var effectType = spell.AppliedEffect.Value;
                // Replace any existing effect of this type, adding its value to the new one
                var existing = caster.StatusEffects.FirstOrDefault(e => e.Type == effectType);
                int val = (existing?.Value ?? 0) + spell.AppliedEffectValue;
                caster.StatusEffects.RemoveAll(e => e.Type == effectType);
                caster.StatusEffects.Add(new StatusEffect
                {
                    Type = effectType, Value = val,
                    RemainingTurns = spell.AppliedEffectDuration,
                    SourceSpellId = spell.Id, SourcePawnId = caster.Id
                });
                result.Events.Add(new StatusEffectAppliedEvent
                {
                    Order = _eventOrder++,
                    TargetPawnId = caster.Id,
                    EffectType = effectType,
                    Value = val,
                    Duration = spell.AppliedEffectDuration,
                    SourceSpellId = spell.Id,
                    SourcePawnId = caster.Id
                });
            }
        }

        /// <summary>
        /// Finds an adjacent position without an ally pawn.
        /// Prefers truly empty tiles; falls back to enemy-occupied tiles.
        /// Returns null if no free adjacent tile exists.
        /// </summary>
        private Position? FindAdjacentFreePosition(GameState state, Position center, string playerId)
        {
            var adjacentOffsets = new[]
            {
                new Position(0, 1), new Position(0, -1), new Position(1, 0), new Position(-1, 0)
            };
            Position? enemyOccupied = null;
            foreach (var offset in adjacentOffsets)
            {
                var adjacent = center + offset;
                if (!state.IsValidPosition(adjacent)) continue;

                var occupants = state.GetPawnsAt(adjacent).ToList();
                if (occupants.Count == 0) return adjacent; // Truly empty — best

                // Check if occupied by an enemy (not ally) — acceptable fallback
                if (enemyOccupied == null)
                {
                    bool hasAlly = occupants.Any(o => state.AreAllies(o.PlayerId, playerId));
                    if (!hasAlly) enemyOccupied = adjacent;
                }
            }
            return enemyOccupied; // Enemy-occupied fallback, or null
        }

        private struct PawnSnapshot
        {
            public string Id;
            public Position Position;
            public int Hp;
            public bool IsAlive;
            public int Shield;
            public string Effects;
        }

        private struct SpellEntry
        {
            public int Order;
            public bool IsImpact;
            public GameAction Action;
            public PendingDelayedSpell Pending;
        }

        public struct SummonChargeMove
        {
            public Pawn Summon;
            public Position From;
            public Position To;
            public List<Position> Path;
        }
    }
}
