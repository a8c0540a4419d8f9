/*
 * Ends a turn's bookkeeping: it turns newly dead pawns into death events and energy drops, spreads
 * deaths to summons and zombified pawns, pays energy income, counts down tile effects, detects a
 * winner for each game mode, and applies passive auras (ally shield, cleanse, mobility and energy
 * steal). Every event is stamped from the shared _eventOrder counter, which is incremented on each
 * use, so events keep the order in which these methods raise them. The _deathsAlreadyProcessed set
 * is shared by all three death passes and by repeated calls, so no pawn gets a second death event.
 * ProcessPassiveAuras rebuilds every pawn's MobilityBonus from zero on each call.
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
        /// Runs three passes in a fixed order: pawns already flagged dead, then summons whose owner
        /// is dead, then living pawns zombified by a dead pawn that can resurrect. Each death adds
        /// a DeathEvent, drops energy unless the amount is zero, and cancels the pawn's pending
        /// delayed spell.
        /// </summary>
        private void ProcessDeathsCore(GameState state, TurnResult result)
        {
            foreach (var pawn in state.Pawns)
            {
                // Duel kills, pawns already given a death event, and pawns that were not alive at
                // turn start are skipped, so a pawn found dead here gets exactly one event in the
                // turn it died.
                if (_duelKilledPawns.Contains(pawn.Id)) continue;
                if (_deathsAlreadyProcessed.Contains(pawn.Id)) continue;
                if (!_aliveAtTurnStart.Contains(pawn.Id)) continue;
                if (!pawn.IsAlive)
                {
                    _deathsAlreadyProcessed.Add(pawn.Id);
                    // Kings never drop energy; the DeathEvent is still raised with an amount of 0.
                    int energyDrop = pawn.IsKing ? 0 : GetDeathDropAmount(pawn);
                    result.Events.Add(new DeathEvent
                    {
                        Order = _eventOrder++,
                        PawnId = pawn.Id,
                        DeathPosition = pawn.Position,
                        EnergyDropAmount = energyDrop,
                    });
                    if (energyDrop > 0)
                    {
                        AddOrStackEnergyPickup(state, pawn.Position, energyDrop, isFromDeath: true);
                    }

                    // Cancel delayed spells if the pawn died
                    CancelDelayedSpellsForDeadPawn(state, pawn, result);

                    // Clear Zombified status from the corpse
                    pawn.StatusEffects.RemoveAll(e => e.Type == StatusEffectType.Zombified);
                }
            }

            // Cascade: if a summoner died, its alive summons die too
            for (int si = 0; si < state.Pawns.Count; si++)
            {
                // An index loop over state.Pawns; this pass sets IsAlive on summons and adds ids
                // to the processed set, but never adds or removes pawns.
                var summon = state.Pawns[si];
                if (!summon.IsAlive || !summon.IsSummon) continue;
                if (_deathsAlreadyProcessed.Contains(summon.Id)) continue;
                Pawn owner = null;
                // Owner lookup takes the first pawn whose Id matches SummonOwnerPawnId; if none
                // matches, owner stays null and the summon survives.
                foreach (var p in state.Pawns) if (p.Id == summon.SummonOwnerPawnId) { owner = p; break; }
                // The owner only has to be dead, not newly dead, so a summon whose owner died in
                // an earlier turn is also killed here.
                if (owner != null && !owner.IsAlive)
                {
                    summon.IsAlive = false;
                    _deathsAlreadyProcessed.Add(summon.Id);
                    int dropAmt = GetDeathDropAmount(summon);
                    result.Events.Add(new DeathEvent
                    {
                        Order = _eventOrder++,
                        PawnId = summon.Id,
                        DeathPosition = summon.Position,
                        EnergyDropAmount = dropAmt,
                    });
                    if (dropAmt > 0)
                    {
                        AddOrStackEnergyPickup(state, summon.Position, dropAmt, isFromDeath: true);
                    }
                    // Unlike the first pass, this one has no IsKing check, so the drop always
                    // comes from GetDeathDropAmount.
                    CancelDelayedSpellsForDeadPawn(state, summon, result);
                }
            }

            // Cascade: if a pawn that can resurrect is dead, kill pawns *it* zombified (scoped to caster).
            // Snapshot the list of dead summoners first so that additional deaths in this loop
            // don't trigger further cascades.
            List<Pawn> deadSummoners = null;
            // The list holds every dead pawn with CanResurrect, including ones that died in
            // earlier turns. Pawns killed in the loop below are not added to it, so their own
            // zombified pawns are not killed in this call.
            foreach (var pawn in state.Pawns)
            {
                if (!pawn.IsAlive && pawn.CanResurrect)
                {
                    (deadSummoners ??= new List<Pawn>()).Add(pawn);
                }
            }
            // With no dead resurrecting pawn there is nothing left to cascade.
            if (deadSummoners == null) return;

            foreach (var summonerPawn in deadSummoners)
            {
                for (int j = 0; j < state.Pawns.Count; j++)
                {
                    var other = state.Pawns[j];
                    if (!other.IsAlive) continue;
                    // Only a Zombified effect whose SourcePawnId is this dead pawn counts;
                    // zombification from another source leaves the pawn alive.
                    bool hasOurZombification = false;
                    foreach (var effect in other.StatusEffects)
                    {
                        if (effect.Type == StatusEffectType.Zombified && effect.SourcePawnId == summonerPawn.Id)
                        {
                            hasOurZombification = true;
                            break;
                        }
                    }
                    if (!hasOurZombification) continue;
                    if (_deathsAlreadyProcessed.Contains(other.Id)) continue;

                    other.IsAlive = false;
                    _deathsAlreadyProcessed.Add(other.Id);
                    // All Zombified effects are stripped from the corpse before the event is
                    // raised, the same cleanup the first pass does for pawns that were already
                    // dead.
                    other.StatusEffects.RemoveAll(e => e.Type == StatusEffectType.Zombified);
                    int energyDrop = other.IsKing ? 0 : GetDeathDropAmount(other);
                    result.Events.Add(new DeathEvent
                    {
                        Order = _eventOrder++,
                        PawnId = other.Id,
                        DeathPosition = other.Position,
                        EnergyDropAmount = energyDrop,
                    });
                    if (energyDrop > 0)
                    {
                        AddOrStackEnergyPickup(state, other.Position, energyDrop, isFromDeath: true);
                    }

                    CancelDelayedSpellsForDeadPawn(state, other, result);
                }
            }
        }

        /// <summary>
        /// When DisablePassiveIncome is set, no player gains anything. Tower-defense mode also
        /// skips both the +2 passive income and the tile bonus, so in that mode this method adds
        /// nothing.
        /// </summary>
        private void GainEnergyIncome(GameState state, TurnResult result)
        {
            if (state.DisablePassiveIncome) return;

            foreach (var player in state.Players)
            {
                // Eliminated players get no income at all, even if some of their pawns still stand
                // on Energy tiles.
                if (player.IsEliminated) continue;

                // Passive income: +2 per turn (disabled in TD mode)
                if (!state.IsTowerDefense)
                {
                    player.Energy += 2;
                    result.Events.Add(new EnergyIncomeEvent
                    {
                        Order = _eventOrder++,
                        PlayerId = player.Id,
                        Amount = 2,
                        Source = "passive",
                    });
                }

                // Energy tile bonus: pawns standing on Energy tile (disabled in TD mode)
                if (state.Map != null && !state.IsTowerDefense)
                {
                    // Each living pawn of the player on an Energy tile pays out on its own, so two
                    // such pawns give two tile events.
                    foreach (var pawn in state.Pawns)
                    {
                        if (pawn.PlayerId != player.Id || !pawn.IsAlive) continue;
                        if (state.Map.GetTile(pawn.Position) == TileType.Energy)
                        {
                            // Example: an EnergyTileValue of 3 with a HarvestMultiplier of 2 gives
                            // the player 6 for this pawn, reported with the pawn's id and source
                            // "tile".
                            int tileAmount = state.Map.EnergyTileValue * HarvestMultiplier(pawn);
                            player.Energy += tileAmount;
                            result.Events.Add(new EnergyIncomeEvent
                            {
                                Order = _eventOrder++,
                                PlayerId = player.Id,
                                Amount = tileAmount,
                                PawnId = pawn.Id,
                                Source = "tile",
                            });
                        }
                    }
                }
            }
        }

        private void UpdateTileEffects(GameState state)
        {
            // Iterates a ToList copy so that removing from state.TileEffects inside the loop does
            // not break enumeration.
            foreach (var effect in state.TileEffects.ToList())
            {
                effect.RemainingTurns--;
                // The effect is removed only after its counter goes below zero. An effect at 1
                // drops to 0 and stays, then drops to -1 and is removed on the next call, so it
                // outlives its count by one call.
                if (effect.RemainingTurns < 0)
                {
                    state.TileEffects.Remove(effect);
                }
            }
        }

        // ==================== Win Condition ====================

        private void CheckWinCondition(GameState state, TurnResult result)
        {
            // Teams2v2 and FFA3/FFA4 have their own checks; Duel and any other mode use the duel
            // rule.
            switch (state.Mode)
            {
                case GameMode.Teams2v2:
                    CheckWinCondition2v2(state, result);
                    break;
                case GameMode.FFA3:
                case GameMode.FFA4:
                    CheckWinConditionFFA(state, result);
                    break;
                case GameMode.Duel:
                default:
                    CheckWinConditionDuel(state, result);
                    break;
            }
        }

        private void CheckWinConditionDuel(GameState state, TurnResult result)
        {
            // A player has lost when GetKing returns null, or the king is not alive, or its Health
            // is 0 or less.
            var deadKingPlayers = state.Players.Where(player =>
            {
                var king = state.GetKing(player.Id);
                return king == null || !king.IsAlive || king.Health <= 0;
            }).ToList();

            if (deadKingPlayers.Count == 0) return;

            // Contains compares the player objects from the same Players list.
            var survivors = state.Players.Where(p => !deadKingPlayers.Contains(p)).ToList();
            // Both kings lost in the same call gives a draw with no winner id.
            if (survivors.Count == 0)
            {
                state.WinnerId = null;
                result.WinnerId = null;
                state.IsDraw = true;
                return;
            }

            // The first survivor in Players order is taken as the winner.
            var winner = survivors.First();
            result.WinnerId = winner.Id;
            state.WinnerId = winner.Id;
        }

        /// <summary>
        /// Marks each not-yet-eliminated player whose king is gone as eliminated and sets all their
        /// living pawns to not alive. Those pawns get no DeathEvent or energy drop from this
        /// method.
        /// </summary>
        private void CheckWinConditionFFA(GameState state, TurnResult result)
        {
            // Check for newly eliminated players (king death)
            foreach (var player in state.Players)
            {
                if (player.IsEliminated) continue;

                var king = state.GetKing(player.Id);
                if (king == null || !king.IsAlive || king.Health <= 0)
                {
                    player.IsEliminated = true;
                    // Kill all their pawns
                    foreach (var pawn in state.Pawns.Where(p => p.PlayerId == player.Id && p.IsAlive))
                    {
                        pawn.IsAlive = false;
                    }

                    // Placement is read after IsEliminated is set. Players eliminated in the same
                    // call are handled one at a time in list order, so each reads
                    // ActivePlayerCount at its own point.
                    int placement = state.ActivePlayerCount + 1; // They were eliminated at this point
                    result.Events.Add(new EliminationEvent
                    {
                        Order = _eventOrder++,
                        PlayerId = player.Id,
                        Placement = placement,
                    });
                }
            }

            // Check if only one player remains
            var activePlayers = state.ActivePlayers.ToList();
            // With exactly one active player left, that player wins. With none left, the game is a
            // draw. With two or more, nothing is decided.
            if (activePlayers.Count == 1)
            {
                var lastPlayer = activePlayers[0];
                result.WinnerId = lastPlayer.Id;
                state.WinnerId = lastPlayer.Id;
            }
            else if (activePlayers.Count == 0)
            {
                // All dead simultaneously - draw
                state.WinnerId = null;
                state.IsDraw = true;
            }
        }

        /// <summary>
        /// Players with a negative TeamId belong to no team and are ignored. A team loses only when
        /// every one of its players has lost a king, by the same test the duel check uses.
        /// </summary>
        private void CheckWinCondition2v2(GameState state, TurnResult result)
        {
            // Group players by team (only count teams that have players)
            var teams = state.Players.Where(p => p.TeamId >= 0).GroupBy(p => p.TeamId).ToList();

            var deadTeams = teams.Where(team => team.All(player =>
            {
                var king = state.GetKing(player.Id);
                return king == null || !king.IsAlive || king.Health <= 0;
            })).ToList();

            if (deadTeams.Count == 0) return;

            var survivingTeams = teams.Where(t => !deadTeams.Contains(t)).ToList();
            // Every team out in the same call gives a draw.
            if (survivingTeams.Count == 0)
            {
                state.WinnerId = null;
                result.WinnerId = null;
                state.IsDraw = true;
                return;
            }

            // Example: team 0 still has a living king and both team 1 kings are dead, so
            // WinnerTeamId becomes 0 and WinnerId becomes the first team 0 player in Players
            // order.
            var winningTeam = survivingTeams.First();
            state.WinnerTeamId = winningTeam.Key;

            // For win screen, report first player of winning team
            var winnerPlayer = winningTeam.First();
            result.WinnerId = winnerPlayer.Id;
            state.WinnerId = winnerPlayer.Id;
        }

        // ==================== Ally Shield Aura ====================

        private void ApplyAllyShieldAuras(GameState state, TurnResult result)
        {
            // Find all pawns with GrantsAllyShield passive spell
            foreach (var auraSource in state.Pawns.Where(p => p.IsAlive))
            {
                // Only a living pawn with an available passive spell that has GrantsAllyShield
                // acts as a shield aura; the first matching spell is used.
                var shieldSpell = auraSource.FindAvailableSpell(s => s.IsPassive && s.GrantsAllyShield);
                if (shieldSpell == null) continue;

                ApplyAllyShieldAura(state, result, auraSource, shieldSpell);
            }
        }

        /// <summary>
        /// Raises a pawn's same-player neighbours to at least 1 shield. The aura tick event is
        /// raised even when no ally is in range.
        /// </summary>
        private void ApplyAllyShieldAura(GameState state, TurnResult result,
            Pawn pawn, Spell shieldSpell)
        {
            // A Range of 0 or less is treated as 1.
            int range = shieldSpell.Range > 0 ? shieldSpell.Range : 1;

            // Emit PassiveAuraTickEvent so client can find the aura spell visual
            result.Events.Add(new PassiveAuraTickEvent
            {
                Order = _eventOrder++,
                SourcePawnId = pawn.Id,
                SourceSpellId = shieldSpell.Id,
            });

            // Only pawns with the same PlayerId count; teammates of other players are not covered.
            // The query is lazy and is evaluated by the foreach below.
            var inRange = state.Pawns.Where(a =>
                a.IsAlive &&
                a.Id != pawn.Id &&
                a.PlayerId == pawn.PlayerId &&
                a.Position.DistanceTo(pawn.Position) <= range);

            foreach (var ally in inRange)
            {
                // Shields of 1 or more are left as they are and raise no event. The aura tops
                // shields up to 1 but never adds past it.
                if (ally.Shield < 1)
                {
                    ally.Shield = 1;

                    result.Events.Add(new StatusEffectAppliedEvent
                    {
                        Order = _eventOrder++,
                        TargetPawnId = ally.Id,
                        EffectType = StatusEffectType.Shield,
                        Value = 1,
                        Duration = -1, // Permanent while in aura
                        SourceSpellId = shieldSpell.Id,
                        SourcePawnId = pawn.Id,
                    });
                }
            }
        }

        // ==================== Cleanse Aura ====================

        private static bool IsInFlowerPattern(Position center, Position target)
        {
            int dx = Math.Abs(target.X - center.X);
            int dy = Math.Abs(target.Y - center.Y);
            int totalDist = dx + dy;
            if (totalDist < 2 || totalDist > 3) return false;
            if (totalDist == 3 && (dx == 0 || dy == 0)) return false;
            return true;
        }

        private void ApplyCleanseAuras(GameState state, TurnResult result)
        {
            // The control effects a cleanse aura removes; all other status effects are left on the
            // ally.
            var ccTypes = new[] { StatusEffectType.Silence, StatusEffectType.Paralysis,
                StatusEffectType.Freeze, StatusEffectType.Immobile, StatusEffectType.Stun, StatusEffectType.Cancelled };

            foreach (var caster in state.Pawns.Where(p => p.IsAlive))
            {
                // Only a living pawn with an available passive spell that has
                // CleansesControlEffects cleanses; the first matching spell is used.
                var cleanseSpell = caster.FindAvailableSpell(s => s.IsPassive && s.CleansesControlEffects);
                if (cleanseSpell == null) continue;
                ApplyCleanseAura(state, result, caster, cleanseSpell, ccTypes);
            }
        }

        /// <summary>
        /// For each same-player pawn in the flower pattern, removes every instance of each listed
        /// control effect.
        /// </summary>
        private void ApplyCleanseAura(GameState state, TurnResult result,
            Pawn pawn, Spell cleanseSpell, StatusEffectType[] ccTypes)
        {
            // Emit PassiveAuraTickEvent for the cleanse spell
            result.Events.Add(new PassiveAuraTickEvent
            {
                Order = _eventOrder++,
                SourcePawnId = pawn.Id,
                SourceSpellId = cleanseSpell.Id,
            });

            var inPattern = state.Pawns.Where(a =>
                a.IsAlive &&
                a.Id != pawn.Id &&
                a.PlayerId == pawn.PlayerId &&
                IsInFlowerPattern(pawn.Position, a.Position));

            foreach (var ally in inPattern)
            {
                foreach (var ccType in ccTypes)
                {
                    bool hasCC = ally.HasEffect(ccType);
                    if (!hasCC) continue;

                    // Remove the CC effect
                    ally.StatusEffects.RemoveAll(e => e.Type == ccType);

                    // One expired event is raised per removed effect type, even when RemoveAll
                    // dropped several instances of that type.
                    result.Events.Add(new StatusEffectExpiredEvent
                    {
                        Order = _eventOrder++,
                        TargetPawnId = ally.Id,
                        EffectType = ccType,
                        SourceSpellId = cleanseSpell.Id,
                        SourcePawnId = pawn.Id,
                    });
                }
            }
        }

        // ==================== Passive Auras ====================

        /// <summary>Passive spell that acts as an aura here: mobility change or energy steal.</summary>
        private static bool IsPassiveAuraSpell(Spell spell) =>
            spell.IsPassive && (spell.MobilityModifier != 0 || spell.EnergyStealPerEnemy > 0);

        /// <summary>
        /// Runs in a fixed order: optional logging, a reset of MobilityBonus, mobility auras,
        /// energy steals, then DuelBonus. The DuelBonus step depends on the set of stealers built
        /// in the steal step.
        /// </summary>
        private void ProcessPassiveAuras(GameState state, TurnResult result)
        {
            if (Log != null)
            {
                Log.Invoke($"[PassiveAuras] Processing {state.Pawns.Count} pawns...");
                foreach (var p in state.Pawns)
                {
                    var passives = p.AvailableSpells.Where(IsPassiveAuraSpell).ToList();
                    if (passives.Count > 0)
                        Log?.Invoke($"[PassiveAuras]   {p.Id} (alive={p.IsAlive}, level={p.Level}, pos={p.Position}) — passives: {string.Join(", ", passives.Select(s => s.Id))}");
                }
            }

            // 1. Reset MobilityBonus on all pawns
            foreach (var pawn in state.Pawns)
            {
                // MobilityBonus is recomputed from zero on every call, so auras do not add up
                // across turns, and any value a pawn held before is discarded here.
                pawn.MobilityBonus = 0;
            }

            // 2. Mobility auras — reduce enemy mobility
            foreach (var pawn in state.Pawns)
            {
                if (!pawn.IsAlive) continue;
                // Pawns with no available aura-type passive are skipped before their spells are
                // scanned.
                if (!pawn.HasAvailableSpell(s => IsPassiveAuraSpell(s))) continue;

                foreach (var spell in pawn.AvailableSpells)
                {
                    // Each passive with a nonzero MobilityModifier is applied on its own, so two
                    // such spells on one pawn affect enemies twice.
                    if (!spell.IsPassive || spell.MobilityModifier == 0) continue;

                    int totalMobilityReduction = 0;

                    foreach (var enemy in state.Pawns)
                    {
                        if (!enemy.IsAlive) continue;
                        if (state.AreAllies(enemy.PlayerId, pawn.PlayerId)) continue;
                        // Uses Chebyshev distance with spell.Range as given and no default, so a
                        // Range of 0 reaches only enemies on the same position.
                        if (pawn.Position.ChebyshevDistance(enemy.Position) > spell.Range) continue;

                        enemy.MobilityBonus += spell.MobilityModifier;
                        // Example: a modifier of -1 with three enemies in range gives each enemy
                        // -1 and makes the total 3.
                        totalMobilityReduction += Math.Abs(spell.MobilityModifier);

                        result.Events.Add(new AuraEffectEvent
                        {
                            Order = _eventOrder++,
                            SourcePawnId = pawn.Id,
                            AffectedPawnId = enemy.Id,
                            SpellId = spell.Id,
                            MobilityChange = spell.MobilityModifier,
                        });
                    }

                    // Gain mobility from own aura at Lv3+
                    if (pawn.Level >= EvolutionLevel.Gold &&
                        pawn.Spells.Any(s => s.MobilityModifier < 0 && !s.NoDamage) &&
                        totalMobilityReduction > 0)
                    {
                        // At Gold level or above, with a spell in Spells (not just
                        // AvailableSpells) that has a negative modifier and is not NoDamage, the
                        // pawn gains the total, +3 in the example above. This is checked once per
                        // mobility spell.
                        pawn.MobilityBonus += totalMobilityReduction;
                    }
                }
            }

            // 3. Energy-steal passives: collect every steal of each thief against
            //    enemies in range, then apply them together.
            var energyStealers = new HashSet<string>();
            // Steals are collected first and applied afterwards, so energy gained by one thief
            // cannot feed another steal in the same call.
            var steals = new List<(Pawn thief, Pawn target, Spell spell, string thiefPlayerId, string targetPlayerId, int theoreticalAmount)>();
            foreach (var pawn in state.Pawns)
            {
                if (!pawn.IsAlive) continue;
                if (!pawn.HasAvailableSpell(s => IsPassiveAuraSpell(s))) continue;

                foreach (var spell in pawn.AvailableSpells)
                {
                    if (!spell.IsPassive || spell.EnergyStealPerEnemy <= 0) continue;

                    Log?.Invoke($"[EnergySteal] {pawn.Id} has steal passive '{spell.Id}' (EnergyStealPerEnemy={spell.EnergyStealPerEnemy}, Range={spell.Range}, pos={pawn.Position})");

                    // A Range of 0 or less is treated as 1 for steals, unlike the mobility step.
                    int stealRange = spell.Range > 0 ? spell.Range : 1;

                    foreach (var enemy in state.Pawns)
                    {
                        if (!enemy.IsAlive) continue;
                        if (state.AreAllies(enemy.PlayerId, pawn.PlayerId)) continue;
                        if (pawn.Position.ChebyshevDistance(enemy.Position) > stealRange) continue;

                        int theoretical = spell.EnergyStealPerEnemy;
                        // One entry is added per thief, spell and enemy pawn, so a thief near two
                        // pawns of the same player adds two entries against that player.
                        steals.Add((pawn, enemy, spell, pawn.PlayerId, enemy.PlayerId, theoretical));
                    }
                }
            }

            if (steals.Count > 0)
            {
                // Capture starting energy so relative processing order can't cascade.
                var startingEnergy = new Dictionary<string, int>();
                // Every player's energy is recorded before anything changes; the deductions below
                // are capped against these values.
                foreach (var pl in state.Players) startingEnergy[pl.Id] = pl.Energy;

                // Per-steal actual deduction, capped by the target player's remaining energy.
                var actual = new int[steals.Count];
                var remaining = new Dictionary<string, int>(startingEnergy);
                // Steals are taken in ordinal order of target player id, then target pawn id, then
                // list index. The caps therefore do not depend on pawn order. Example: a target
                // player with 3 energy and two steals of 2 loses 2 on the first and 1 on the
                // second.
                foreach (int idx in Enumerable.Range(0, steals.Count)
                    .OrderBy(i => steals[i].target.PlayerId, StringComparer.Ordinal)
                    .ThenBy(i => steals[i].target.Id, StringComparer.Ordinal)
                    .ThenBy(i => i))
                {
                    // An unknown player id counts as 0 energy. Math.Max keeps the take from going
                    // negative when the remaining energy is already below zero.
                    if (!remaining.TryGetValue(steals[idx].targetPlayerId, out int rem)) rem = 0;
                    int take = Math.Max(0, Math.Min(steals[idx].theoreticalAmount, rem));
                    actual[idx] = take;
                    remaining[steals[idx].targetPlayerId] = rem - take;
                }

                for (int i = 0; i < steals.Count; i++)
                {
                    var (thief, enemy, spell, thiefPlayerId, targetPlayerId, _) = steals[i];
                    // First throws InvalidOperationException if no player has the thief's or the
                    // target's id.
                    var thiefPlayerState = state.Players.First(p => p.Id == thiefPlayerId);
                    var targetPlayerState = state.Players.First(p => p.Id == targetPlayerId);

                    Log?.Invoke($"[EnergySteal]   => {thief.Id} STEALS {steals[i].theoreticalAmount} (target loses {actual[i]}) from {enemy.Id}");
                    targetPlayerState.Energy -= actual[i];
                    // The thief gains the full uncapped amount while the target loses only the
                    // capped amount, so both values are reported in the event.
                    thiefPlayerState.Energy += steals[i].theoreticalAmount;
                    energyStealers.Add(thief.Id);

                    result.Events.Add(new EnergyStealEvent
                    {
                        Order = _eventOrder++,
                        SourcePawnId = thief.Id,
                        TargetPawnId = enemy.Id,
                        SpellId = spell.Id,
                        Amount = steals[i].theoreticalAmount,
                        TargetLoss = actual[i],
                        SourcePosition = thief.Position,
                        TargetPosition = enemy.Position,
                    });
                }
            }

            // Apply DuelBonus to energy-stealers and their allies
            foreach (var pawn in state.Pawns)
            {
                if (!pawn.IsAlive) continue;
                // A living pawn with an available DuelBonusOnEnergySteal passive gets DuelBonus
                // (value 1, duration -1) if it stole in this call, or if a living pawn of the same
                // player that stole is within a DistanceTo of 3.
                var energySpell = pawn.FindAvailableSpell(s => s.IsPassive && s.DuelBonusOnEnergySteal);
                if (energySpell == null) continue;

                bool shouldGrant = energyStealers.Contains(pawn.Id) ||
                    state.Pawns.Any(other => other.IsAlive && other.Id != pawn.Id &&
                        other.PlayerId == pawn.PlayerId && energyStealers.Contains(other.Id) &&
                        (pawn.Position.DistanceTo(other.Position) <= 3));

                if (shouldGrant)
                {
                    ApplyStatusEffect(pawn, StatusEffectType.DuelBonus,
                        1, -1, energySpell.Id, pawn.Id, result);
                }
            }
        }

        /// <summary>
        /// Raises no event by itself. Unless the kill comes from a duel, Invulnerability blocks it
        /// and each shield point absorbs one kill. Example: a pawn with shield 2 survives two calls
        /// and dies on the third. Duel kills skip both checks.
        /// </summary>
        private void KillPawn(GameState state, Pawn pawn, bool fromDuel = false)
        {
            if (!fromDuel && pawn.HasEffect(StatusEffectType.Invulnerability)) return;
            if (!fromDuel && pawn.Shield > 0)
            {
                pawn.Shield--;
                return;
            }
            pawn.IsAlive = false;
        }

        /// <summary>
        /// Does nothing for a living pawn. Only pending spells cast by this pawn whose SpellId
        /// equals its DelayedSpellId are cancelled.
        /// </summary>
        private void CancelDelayedSpellsForDeadPawn(GameState state, Pawn pawn, TurnResult result)
        {
            if (pawn.IsAlive) return;
            // ToList takes a snapshot so entries can be removed from PendingDelayedSpells while
            // looping.
            var toCancel = state.PendingDelayedSpells
                .Where(d => d.CasterId == pawn.Id)
                .Where(d => d.SpellId == pawn.DelayedSpellId)
                .ToList();
            foreach (var delayed in toCancel)
            {
                state.PendingDelayedSpells.Remove(delayed);
                Log?.Invoke($"[Bomb] Cancelled delayed spell {delayed.SpellId} for dead pawn {pawn.Id}");
                result.Events.Add(new DelayedSpellCancelledEvent
                {
                    Order = _eventOrder++,
                    CasterId = pawn.Id,
                    SpellId = delayed.SpellId,
                });
            }
        }
    }
}
