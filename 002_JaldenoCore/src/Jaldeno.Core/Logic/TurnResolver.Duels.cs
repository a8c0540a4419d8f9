/*
 * Resolves combat for a turn and runs phase-filtered spells. Pawns of different alliances on one
 * tile fight a single multi-way duel, and pawns with a passive adjacent-duel spell then fight
 * enemies on the eight surrounding tiles. ExecuteSpells ticks pending delayed spells and runs the
 * spell actions and ripe impacts of one duel phase, in resolution order. Each path emits events
 * numbered from the shared _eventOrder counter. Deaths are recorded in _duelKilledPawns, which
 * also decides which duelists are listed first in later tile duels. Energy moves through
 * GetDeathDropAmount, HarvestMultiplier and AddOrStackEnergyPickup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic
{
    /// <summary>
    /// Resolves all actions in a turn simultaneously
    /// </summary>
    public partial class TurnResolver
    {
        /// <summary>
        /// Resolve duels between pawns on same tile (with alliance support)
        /// </summary>
        private void ResolveDuels(GameState state, TurnResult result)
        {
            // Pre-check: at least 2 alive pawns share a tile?
            if (AnyTwoAlivePawnsShareATile(state))
            {
                // Group alive pawns by position
                var pawnsByPosition = state.Pawns
                    .Where(p => p.IsAlive)
                    .GroupBy(p => p.Position)
                    .Where(g => g.Count() > 1); // Only positions with multiple pawns

                // The grouping query is lazy and is enumerated here, so it reads state.Pawns as it
                // is while the loop runs.
                foreach (var positionGroup in pawnsByPosition)
                {
                    // Materialized because the group is read several times below: for alliances,
                    // reveals and the WinAllDuels check.
                    var pawnsAtPosition = positionGroup.ToList();

            // Group by alliance
            var allianceGroups = pawnsAtPosition
                .GroupBy(p => GetTeamKey(state, p))
                .ToList();

            // GetTeamKey puts allied pawns under one key, so a tile holding only one alliance
            // produces no duel and no reveal.
            if (allianceGroups.Count < 2)
                continue; // No duel (all allies or single side)

            // Remove invisibility from all pawns before duel scoring
            foreach (var p in pawnsAtPosition)
            {
                // Reveals happen before scoring, so the HasInvisibility flag recorded on each
                // participant below is read after removal.
                if (p.HasEffect(StatusEffectType.Invisibility))
                {
                    p.StatusEffects.RemoveAll(e => e.Type == StatusEffectType.Invisibility);
                    // One RevealEvent per revealed pawn, numbered ahead of the DuelEvent of this
                    // tile.
                    result.Events.Add(new RevealEvent
                    {
                        Order = _eventOrder++,
                        PawnId = p.Id,
                        Position = positionGroup.Key,
                        Reason = "duel"
                    });
                }
            }

            // One duelist per alliance
            var duelists = allianceGroups
                .Select(g => g.First())
                .OrderByDescending(p => _duelKilledPawns.Contains(p.Id) ? 1 : 0)
                .ToList();

            // Calculate score for each pawn
            var participants = duelists
                .Select(p =>
                {
                    // Only the first pawn of each alliance group becomes a participant, with pawns
                    // already killed in a duel this turn sorted first. Other allies on the tile
                    // are neither scored nor killed here.
                    var sp = _duelCalculator.PreselectSpellForDuel(p, state.GetTileAt(p.Position), state);
                    return new DuelParticipant
                    {
                        PawnId = p.Id,
                        PlayerId = p.PlayerId,
                        PreselectedSpell = sp != null
                            ? new PreselectedSpell
                            {
                                SpellId = sp.Id,
                                Duration = sp.Duration
                            }
                            : null,
                        Score = _duelCalculator.GetEffectiveDuelScore(p)
                            + (p.HasEffect(StatusEffectType.WinAllDuels) ? 99 : 0),
                        IsGhost = p.HasEffect(StatusEffectType.Ghost),
                        HasInvisibility = p.HasEffect(StatusEffectType.Invisibility)
                    };
                })
                .ToList();

            // A WinAllDuels pawn first gets its score plus 99 above, then this loop overwrites it
            // to exactly 99. For example, 4 + 99 = 103 becomes 99, so two such pawns always tie.
            foreach (var p in participants)
            {
                if (state.Pawns.First(x => x.Id == p.PawnId).HasEffect(StatusEffectType.WinAllDuels))
                {
                    p.Score = 99;
                }
            }

            // Sort by score descending
            participants = participants.OrderByDescending(p => p.Score).ToList();
            // At least two alliance groups exist, so participants is never empty here.
            int topScore = participants[0].Score;
            // Every participant sharing the top score counts as a winner, and more than one winner
            // is treated as a mutual death.
            var winners = participants.Where(p => p.Score == topScore).ToList();

            // Calculate energy drop and collection
            int totalDeathEnergy = 0;
            int totalEnergyCollected = 0;
            // Looks at every pawn on the tile, not only the duelists, and only suppresses the
            // death pickup in the tie branch.
            bool pawnHasBeatAllDuels = pawnsAtPosition.Any(p => p.HasEffect(StatusEffectType.WinAllDuels));

            // Apply results
            if (winners.Count > 1)
            {
                // Multiple winners - ALL die
                foreach (var participant in winners)
                {
                    // In a tie every participant dies, whether it tied for the top or scored
                    // lower.
                    participant.Died = true;
                    var pawn = state.Pawns.First(p => p.Id == participant.PawnId);
                    // Kings add nothing to the energy drop but are still passed to KillPawn.
                    if (!pawn.IsKing)
                    {
                        totalDeathEnergy += GetDeathDropAmount(pawn);
                    }
                    KillPawn(state, pawn, fromDuel: true);
                    _duelKilledPawns.Add(participant.PawnId);
                }

                // Also kill losers
                foreach (var participant in participants.Where(p => p.Score < topScore))
                {
                    participant.Died = true;
                    var pawn = state.Pawns.First(p => p.Id == participant.PawnId);
                    if (!pawn.IsKing)
                    {
                        totalDeathEnergy += GetDeathDropAmount(pawn);
                    }
                    KillPawn(state, pawn, fromDuel: true);
                    _duelKilledPawns.Add(participant.PawnId);
                }

                // No harvest when both die — create energy pickup instead
                // Kings: energy drop suppressed, they remain in game
                if (!pawnHasBeatAllDuels && totalDeathEnergy > 0)
                {
                    // With no winner the dropped energy lies on the tile as a pickup; nobody
                    // collects it directly.
                    AddOrStackEnergyPickup(state, positionGroup.Key, totalDeathEnergy, isFromDeath: true);
                }
            }
            else
            {
                // Single winner - harvest energy from defeated pawns
                var winner = winners[0];
                // Participants are sorted by descending score, so index 0 is the sole winner and
                // every later index is a loser.
                winner.IsWinner = true;

                // Loser(s) die
                for (int i = 1; i < participants.Count; i++)
                {
                    participants[i].Died = true;
                    var pawn = state.Pawns.First(p => p.Id == participants[i].PawnId);
                    if (!pawn.IsKing)
                    {
                        totalDeathEnergy += GetDeathDropAmount(pawn);
                    }
                    KillPawn(state, pawn, fromDuel: true);
                    _duelKilledPawns.Add(participants[i].PawnId);
                }

                // Winner collects energy with harvest multiplier
                var winnerPawn = state.Pawns.First(p => p.Id == winner.PawnId);
                // Example: losers dropping 2 and 3 give totalDeathEnergy 5. With a multiplier of
                // 2, the winner's player gains 10. No pickup is created in this branch.
                totalEnergyCollected = totalDeathEnergy * HarvestMultiplier(winnerPawn);

                var winnerPlayer = state.Players.First(p => p.Id == winner.PlayerId);
                winnerPlayer.Energy += totalEnergyCollected;
            }

            // Get example pawns for event
            var pawn1 = duelists.Count > 0 ? duelists[0] : null;
            // pawn1 and pawn2 follow duelist order, not score order. In duels of three or more
            // alliances the other pawns appear only in Participants. Two duelists always exist
            // here, so the empty-string fallbacks are not reached from this path.
            var pawn2 = duelists.Count > 1 ? duelists[1] : null;
            // bothDied means a tie at the top, even when more than two pawns died.
            bool bothDied = winners.Count > 1;

            // Create single duel event
            string? winnerId = bothDied ? null : participants.FirstOrDefault(p => p.IsWinner)?.PawnId;
            // A single DuelEvent covers the whole tile. Its drop and collected amounts are the
            // totals computed above.
            result.Events.Add(new DuelEvent
            {
                Order = _eventOrder++,
                Pawn1Id = pawn1?.Id ?? string.Empty,
                Pawn2Id = pawn2?.Id ?? string.Empty,
                Pawn1PlayerId = pawn1?.PlayerId ?? string.Empty,
                Pawn2PlayerId = pawn2?.PlayerId ?? string.Empty,
                Position = positionGroup.Key,
                WinnerId = winnerId,
                BothDied = bothDied,
                Pawn1Score = participants.FirstOrDefault(p => p.PawnId == pawn1?.Id)?.Score ?? 0,
                Pawn2Score = participants.FirstOrDefault(p => p.PawnId == pawn2?.Id)?.Score ?? 0,
                Participants = participants,
                EnergyDropAmount = totalDeathEnergy,
                EnergyCollectedAmount = totalEnergyCollected
            });

            // Cancel delayed spells for any pawns who died at this location
            foreach (var participant in participants.Where(p => p.Died))
            {
                // Runs after the DuelEvent is added, so any events from cancelling delayed spells
                // are numbered after the duel.
                var deadPawn = state.Pawns.FirstOrDefault(p => p.Id == participant.PawnId);
                if (deadPawn != null)
                    CancelDelayedSpellsForDeadPawn(state, deadPawn, result);
            }
                }
            }

            // Phase 2: Adjacent duels (after standard duels)
            ResolveAdjacentDuels(state, result);
        }

        /// <summary>
        /// Collects every enemy pair first and resolves them afterwards. Pairs where both pawns
        /// have WinAllDuels are resolved last. Because earlier duels can kill pawns, each pair is
        /// checked for life again before it fights.
        /// </summary>
        private void ResolveAdjacentDuels(GameState state, TurnResult result)
        {
            // Only the initiating pawn needs the passive AdjacentDuel spell; its enemies need
            // none.
            var adjPawns = state.Pawns
                .Where(p => p.IsAlive && p.HasAvailableSpell(s => s.IsPassive && s.AdjacentDuel))
                .ToList();

            if (adjPawns.Count == 0) return;

            // Keeps a pair from being fought twice when both pawns have the adjacent-duel spell
            // and find each other.
            var processedPairs = new HashSet<string>();
            // The eight neighbours, diagonals included; the pawn's own tile is handled by the tile
            // duels above.
            Position[] directions = {
                new Position(0, 1), new Position(0, -1), new Position(1, 0), new Position(-1, 0),
                new Position(1, 1), new Position(1, -1), new Position(-1, 1), new Position(-1, -1)
            };

            var regularPairs = new List<(Pawn a, Pawn b)>();
            var bothWinAllDuelsPairs = new List<(Pawn a, Pawn b)>();

            foreach (var adPawn in adjPawns)
            {
                if (!adPawn.IsAlive) continue;

                foreach (var dir in directions)
                {
                    var adjPos = adPawn.Position + dir;
                    var pawnsAtAdj = state.GetPawnsAt(adjPos);

                    foreach (var enemy in pawnsAtAdj)
                    {
                        if (enemy == null || !enemy.IsAlive) continue;
                        // Allied neighbours are ignored. Every other alive pawn on a neighbouring
                        // tile yields a pair.
                        if (state.AreAllies(enemy.PlayerId, adPawn.PlayerId)) continue;

                        // The two ids are ordered before joining, so (A,B) and (B,A) produce the
                        // same key.
                        var pairKey = string.Compare(adPawn.Id, enemy.Id) < 0
                            ? $"{adPawn.Id}|{enemy.Id}"
                            : $"{enemy.Id}|{adPawn.Id}";
                        if (processedPairs.Contains(pairKey)) continue;
                        processedPairs.Add(pairKey);

                        // Deferring these pairs lets ordinary adjacent duels finish first, since
                        // pawns that die in them skip their later pairs.
                        if (adPawn.HasEffect(StatusEffectType.WinAllDuels) &&
                            enemy.HasEffect(StatusEffectType.WinAllDuels))
                            bothWinAllDuelsPairs.Add((adPawn, enemy));
                        else
                            regularPairs.Add((adPawn, enemy));
                    }
                }
            }

            foreach (var (adPawn, enemy) in regularPairs)
            {
                // A pawn killed in an earlier pair this turn skips every later pair it was listed
                // in.
                if (!adPawn.IsAlive || !enemy.IsAlive) continue;
                ResolveOneAdjacentDuel(state, result, adPawn, enemy);
            }

            foreach (var (adPawn, enemy) in bothWinAllDuelsPairs)
            {
                if (!adPawn.IsAlive || !enemy.IsAlive) continue;
                ResolveOneAdjacentDuel(state, result, adPawn, enemy);
            }
        }

        /// <summary>
        /// Reveals both pawns and lets the duel calculator pick the outcome. It computes the drop
        /// and harvest, emits the event, and only then applies deaths, energy and spell
        /// cancellation.
        /// </summary>
        private void ResolveOneAdjacentDuel(GameState state, TurnResult result, Pawn adPawn, Pawn enemy)
        {
            // Guards a direct call; the callers already check this.
            if (!adPawn.IsAlive || !enemy.IsAlive) return;

            Pawn[] pair = { adPawn, enemy };
            foreach (var p in pair)
            {
                if (p.HasEffect(StatusEffectType.Invisibility))
                {
                    p.StatusEffects.RemoveAll(e => e.Type == StatusEffectType.Invisibility);
                    result.Events.Add(new RevealEvent
                    {
                        Order = _eventOrder++,
                        PawnId = p.Id,
                        Position = p.Position,
                        Reason = "duel"
                    });
                }
            }

            var duelResult = _duelCalculator.ResolveDuel(adPawn, enemy);

            int energyDropAmount = 0;
            // Used only in the both-died case, where a single king suppresses the whole pickup,
            // even the part dropped by a non-king.
            bool anyKingInvolved = adPawn.IsKing || enemy.IsKing;

            // Drop amounts mirror the tile duel: each dead non-king contributes, and dead kings
            // contribute nothing.
            if (duelResult.BothDied)
            {
                if (!adPawn.IsKing) energyDropAmount += GetDeathDropAmount(adPawn);
                if (!enemy.IsKing) energyDropAmount += GetDeathDropAmount(enemy);
            }
            else if (duelResult.WinnerId == adPawn.Id)
            {
                // Example: a non-king enemy dropping 3 gives energyDropAmount 3. A king enemy
                // gives 0, yet it is still killed below.
                if (!enemy.IsKing) energyDropAmount = GetDeathDropAmount(enemy);
            }
            else
            {
                if (!adPawn.IsKing) energyDropAmount = GetDeathDropAmount(adPawn);
            }

            int energyCollected = 0;
            // Harvest applies only with a single winner. In a mutual death the drop becomes a
            // pickup instead.
            if (!duelResult.BothDied)
            {
                var winnerPawn = duelResult.WinnerId == adPawn.Id ? adPawn : enemy;
                // The multiplier comes from the winning pawn, whichever side it was on.
                energyCollected = energyDropAmount * HarvestMultiplier(winnerPawn);
            }

            // The event is positioned at the initiating pawn's tile, and both pawns' own tiles are
            // recorded separately.
            result.Events.Add(new DuelEvent
            {
                Order = _eventOrder++,
                Pawn1Id = adPawn.Id,
                Pawn2Id = enemy.Id,
                Pawn1PlayerId = adPawn.PlayerId,
                Pawn2PlayerId = enemy.PlayerId,
                Position = adPawn.Position,
                WinnerId = duelResult.WinnerId,
                BothDied = duelResult.BothDied,
                Pawn1Score = duelResult.Pawn1Score,
                Pawn2Score = duelResult.Pawn2Score,
                IsAdjacentDuel = true,
                Pawn1Position = adPawn.Position,
                Pawn2Position = enemy.Position,
                EnergyDropAmount = energyDropAmount,
                EnergyCollectedAmount = energyCollected
            });

            if (duelResult.BothDied)
            {
                KillPawn(state, adPawn, fromDuel: true);
                KillPawn(state, enemy, fromDuel: true);
                _duelKilledPawns.Add(adPawn.Id);
                _duelKilledPawns.Add(enemy.Id);
                CancelDelayedSpellsForDeadPawn(state, adPawn, result);
                CancelDelayedSpellsForDeadPawn(state, enemy, result);
                // Kings: no energy drop — they remain in game
                if (!anyKingInvolved && energyDropAmount > 0)
                {
                    // The pickup is placed on the initiating pawn's tile, not on the enemy's.
                    AddOrStackEnergyPickup(state, adPawn.Position, energyDropAmount, isFromDeath: true);
                }
            }
            else if (duelResult.WinnerId == adPawn.Id)
            {
                KillPawn(state, enemy, fromDuel: true);
                _duelKilledPawns.Add(enemy.Id);
                CancelDelayedSpellsForDeadPawn(state, enemy, result);
                var player = state.Players.First(p => p.Id == adPawn.PlayerId);
                // The winner's player collects the harvested energy directly, and no pickup is
                // created.
                player.Energy += energyCollected;
            }
            else
            {
                KillPawn(state, adPawn, fromDuel: true);
                _duelKilledPawns.Add(adPawn.Id);
                CancelDelayedSpellsForDeadPawn(state, adPawn, result);
                var player = state.Players.First(p => p.Id == enemy.PlayerId);
                // Same as the branch above with the roles swapped: the enemy's player collects.
                player.Energy += energyCollected;
            }
        }

        /// <summary>
        /// Finds a spell by id among the spells of the pawn with the given id.
        /// </summary>
        private static Spell? FindSpellOfPawn(GameState state, string pawnId, string spellId)
        {
            // Stops at the first pawn with the id. It returns null when no such pawn exists, when
            // that pawn has no spell list, or when the spell id is not in it.
            foreach (var pawn in state.Pawns)
            {
                if (pawn.Id != pawnId) continue;
                if (pawn.Spells == null) return null;

                foreach (var spell in pawn.Spells)
                {
                    if (spell.Id == spellId)
                        return spell;
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Executes the spell actions and ready delayed spell impacts whose duel phase
        /// matches the given phase.
        /// </summary>
        private void ExecuteSpells(GameState state, List<GameAction> spellActions, TurnResult result, SpellDuelPhase phaseFilter)
        {
            // Only the PreDuel call ticks counters, so the other phase calls only check for ripe
            // impacts.
            if (phaseFilter == SpellDuelPhase.PreDuel)
            {
                Log?.Invoke($"[Bomb] ExecuteSpells PreDuel: {state.PendingDelayedSpells.Count} pending delayed spells");
                // Tick delayed spells once per turn, at PreDuel
                foreach (var pending in state.PendingDelayedSpells)
                {
                    // The decrement comes before the readiness scan below, so a spell that had 1
                    // turn left reaches 0 and fires in this same call when its impact phase is
                    // PreDuel.
                    pending.TurnsRemaining--;
                    Log?.Invoke($"[Bomb] {pending.CasterId}:{pending.SpellId} TurnsRemaining={pending.TurnsRemaining}");
                    // Tick events are emitted only for spells still counting down; those reaching
                    // 0 are reported by their impact instead.
                    if (pending.TurnsRemaining > 0)
                    {
                        var caster = state.Pawns.FirstOrDefault(p => p.Id == pending.CasterId);
                        // Caster and spell may be absent, for example after a death. The event
                        // then falls back to the stored caster position and a default delay.
                        var spell = caster?.Spells?.FirstOrDefault(s => s.Id == pending.SpellId);
                        result.Events.Add(new DelayedSpellTickEvent
                        {
                            Order = _eventOrder++,
                            CasterId = pending.CasterId,
                            SpellId = pending.SpellId,
                            NewTurnsRemaining = pending.TurnsRemaining,
                            OriginalDelay = spell?.Delay ?? 3,
                            CasterPosition = caster?.Position ?? pending.CasterPosition
                        });
                    }
                }
            }

            // Collect ready delayed spell impacts
            var readyPending = new List<PendingDelayedSpell>();
            // Ready impacts fire only in their own ImpactDuelPhase. A ready entry whose spell
            // cannot be found through its caster is not collected and remains pending.
            foreach (var pending in state.PendingDelayedSpells)
            {
                if (pending.TurnsRemaining <= 0)
                {
                    var spell = FindSpellOfPawn(state, pending.CasterId, pending.SpellId);
                    if (spell != null && spell.ImpactDuelPhase == phaseFilter)
                        readyPending.Add(pending);
                }
            }

            // Build a combined execution list as GameActions
            var allToExecute = new List<GameAction>(spellActions.Count);
            foreach (var a in spellActions)
            {
                // Actions already charged elsewhere this turn are skipped so they do not run a
                // second time.
                if (_consumedChargeActions.Contains(a))
                    continue; // Already charged
                // Spell actions are expected to carry a SpellId. Actions whose spell is not found
                // on the pawn, or whose phase differs, are dropped.
                var spell = FindSpellOfPawn(state, a.PawnId, a.SpellId!);
                if (spell != null && spell.DuelPhase == phaseFilter)
                    allToExecute.Add(a);
            }

            // Sort actions and impacts by resolution order
            var actionEntries = new List<SpellEntry>();
            foreach (var action in allToExecute)
            {
                // Actions and impacts share a single order scale, so an impact can run before,
                // between or after ordinary casts.
                int order = GetSpellResolutionOrder(state, action);
                actionEntries.Add(new SpellEntry { Order = order, IsImpact = false, Action = action });
            }
            foreach (var pending in readyPending)
            {
                int order = GetImpactResolutionOrder(state, pending);
                actionEntries.Add(new SpellEntry { Order = order, IsImpact = true, Pending = pending });
            }
            // List.Sort is not stable, but entries with equal Order are grouped and executed
            // together anyway.
            actionEntries.Sort((a, b) => a.Order.CompareTo(b.Order));

            // Group by identical Order index for simultaneous execution
            int groupStart = 0;
            // Walks runs of equal Order. Example: orders [1,1,2] give a group of two, run together
            // through ExecuteSpellGroup, then a single entry.
            while (groupStart < actionEntries.Count)
            {
                int orderIndex = actionEntries[groupStart].Order;
                int groupEnd = groupStart;
                // groupEnd stops at the first entry with a different Order, so the run spans
                // groupStart up to, but not including, groupEnd.
                while (groupEnd < actionEntries.Count && actionEntries[groupEnd].Order == orderIndex)
                    groupEnd++;

                // A run of one goes through the single-entry path, and larger runs resolve
                // simultaneously.
                if (groupEnd - groupStart == 1)
                {
                    ExecuteSingleSpellEntry(state, actionEntries[groupStart], result);
                }
                else
                {
                    var group = actionEntries.GetRange(groupStart, groupEnd - groupStart);
                    ExecuteSpellGroup(state, group, result);
                }

                // Ready impacts are removed from the pending list only after every group has run.
                groupStart = groupEnd;
            }

            // Remove ready delayed spells
            foreach (var pending in readyPending)
                state.PendingDelayedSpells.Remove(pending);
        }
    }
}
