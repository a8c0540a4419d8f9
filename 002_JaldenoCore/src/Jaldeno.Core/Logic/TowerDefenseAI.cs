/*
 * Plans one turn for a computer-controlled player: each of its living pawns gets at most one move
 * and one spell cast, aimed at the first living enemy king found. Pawns are sorted by BFS distance
 * to that king, then handled by kind: movement-blocked, dash, kamikaze, archer, or ordinary (where
 * "_td_jiraya_" pawns use a hook spell). A shared set of reserved tiles stops later pawns from
 * claiming tiles that earlier pawns already took. Shared sets of targeted tiles and swapped pawn
 * ids spread spell targets and stop a pawn being swapped twice. A final pass reroutes pawns whose
 * planned end tiles still coincide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic;

public class TowerDefenseAI
{
    /// <summary>
    /// Used for random choice among equally valid spell targets and ring tiles, so two calls on the
    /// same state can return different actions.
    /// </summary>
    private readonly Random _rng = new();

    /// <summary>
    /// playerActions, when given, holds actions already planned for other pawns; only
    /// FindSafeTileForArcher reads it, to predict where enemies move and which tiles their spells
    /// hit. The result is always non-null; with no living AI pawn or no living enemy king it has no
    /// actions.
    /// </summary>
    public PlayerActions GenerateActions(GameState state, string playerId,
        PlayerActions? playerActions = null)
    {
        var actions = new PlayerActions { PlayerId = playerId };

        var aiPawns = state.Pawns.Where(p => p.PlayerId == playerId && p.IsAlive).ToList();
        if (aiPawns.Count == 0)
            return actions;

        var enemyObjectives = state.Pawns
            .Where(p => p.PlayerId != playerId && p.IsKing && p.IsAlive)
            .ToList();
        if (enemyObjectives.Count == 0)
            return actions;

        // With several enemy kings alive, only the first in state.Pawns order is used as the
        // objective.
        var enemyKing = enemyObjectives[0];

        // BFS distances from enemy king
        var bfsDistances = PathFinder.GetBfsDistances(state, enemyKing.Position);

        // Order pawns: closest to enemy king first. Tie-break → lowest mobility first.
        aiPawns.Sort((a, b) =>
        {
            // Pawns whose tile has no BFS distance (unreachable from the king) sort after all
            // pawns with a distance. Example: A at distance 3 with mobility 2 and B at distance 3
            // with mobility 1 give B first; C with no distance comes last.
            var aHasDist = bfsDistances.TryGetValue(a.Position, out int aDist);
            var bHasDist = bfsDistances.TryGetValue(b.Position, out int bDist);

            if (!aHasDist && !bHasDist) return 0;
            if (!aHasDist) return 1;
            if (!bHasDist) return -1;

            int cmp = aDist.CompareTo(bDist);
            if (cmp != 0) return cmp;

            return a.EffectiveMobility.CompareTo(b.EffectiveMobility);
        });

        // Pawns that cannot move (movement blocked, or immobile without a dash spell)
        // keep their tiles reserved from the start.
        var reservedPositions = new HashSet<Position>();
        // Dash pawns have mobility 0 but are not reserved here, because they can still relocate by
        // casting their dash spell.
        foreach (var pawn in aiPawns)
        {
            bool isImmobile = pawn.EffectiveMobility == 0 && !IsDashPawn(pawn);
            if (pawn.IsMovementBlocked || isImmobile)
                reservedPositions.Add(pawn.Position);
        }

        var spellTargetedPositions = new HashSet<Position>();
        var swappedAllyIds = new HashSet<string>();

        // Order matters: pawns earlier in the sorted list claim tiles first, so pawns nearer the
        // king get the better tiles.
        foreach (var pawn in aiPawns)
        {
            if (pawn.IsMovementBlocked)
            {
                // Blocked pawn: stays put; can still act (e.g. SelfTarget spells get caster pos)
                reservedPositions.Add(pawn.Position);
                TryAddSpellAction(actions, state, pawn, pawn.Position, playerId, spellTargetedPositions, swappedAllyIds);
                continue;
            }

            // The dash check comes before the kamikaze and archer checks, so a pawn matching
            // several kinds is handled as a dash pawn.
            if (IsDashPawn(pawn))
            {
                HandleDashPawn(actions, state, pawn,
                    enemyKing.Position, playerId,
                    reservedPositions, spellTargetedPositions, swappedAllyIds);
                continue;
            }

            if (IsKamikazePawn(pawn))
            {
                // Kamikaze: approach the nearest energy tile, then start the countdown.
                var kamikazeMoveTarget = FindBestMoveTowardEnergy(state, pawn, enemyKing.Position, reservedPositions);
                // The move is skipped when no better tile exists or when the pawn already stands
                // on the energy tile, where FindBestMoveToward returns null.
                if (kamikazeMoveTarget.HasValue && kamikazeMoveTarget.Value != pawn.Position)
                {
                    actions.Actions.Add(new GameAction
                    {
                        Type = ActionType.Move,
                        PawnId = pawn.Id,
                        TargetPosition = kamikazeMoveTarget.Value
                    });
                    reservedPositions.Add(kamikazeMoveTarget.Value);
                }
                else
                {
                    reservedPositions.Add(pawn.Position);
                }

                // A countdown already running, either as a status effect or as a pending delayed
                // spell from this pawn, means no second cast is queued.
                bool alreadyCounting = pawn.HasEffect(StatusEffectType.KamikazeCountdown) ||
                    state.PendingDelayedSpells.Any(p => p.CasterId == pawn.Id);
                if (!alreadyCounting)
                {
                    // The spell is cast from the tile the pawn will stand on after its move, not
                    // its current tile.
                    var castPos = kamikazeMoveTarget ?? pawn.Position;
                    TryAddSpellAction(actions, state, pawn, castPos, playerId, spellTargetedPositions, swappedAllyIds);
                }
                continue;
            }

            if (IsArcherPawn(pawn))
            {
                var safeTile = FindSafeTileForArcher(state, pawn, playerId,
                    reservedPositions, playerActions);
                Position archerCastPos;
                // When no safe tile is found (no visible enemies, or no free reachable tile), the
                // archer stays and casts from where it stands.
                if (safeTile.HasValue && safeTile.Value != pawn.Position)
                {
                    actions.Actions.Add(new GameAction
                    {
                        Type = ActionType.Move,
                        PawnId = pawn.Id,
                        TargetPosition = safeTile.Value
                    });
                    reservedPositions.Add(safeTile.Value);
                    archerCastPos = safeTile.Value;
                }
                else
                {
                    reservedPositions.Add(pawn.Position);
                    archerCastPos = pawn.Position;
                }
                TryAddSpellAction(actions, state, pawn, archerCastPos, playerId, spellTargetedPositions, swappedAllyIds);
                continue;
            }

            // Normal pawn: move
            bfsDistances = PathFinder.GetBfsDistances(state, enemyKing.Position);

            // Tiles reserved by earlier pawns are removed so two pawns do not plan the same
            // destination; the pawn's own tile may stay in the set but never counts as an
            // improvement.
            var reachable = PathFinder.GetReachableTiles(
                state, pawn.Position, pawn.EffectiveMobility);

            foreach (var occ in reservedPositions)
                reachable.Remove(occ);

            var bestTarget = FindBestMoveToward(pawn, reachable, bfsDistances);
            if (bestTarget.HasValue && bestTarget.Value != pawn.Position)
            {
                actions.Actions.Add(new GameAction
                {
                    Type = ActionType.Move,
                    PawnId = pawn.Id,
                    TargetPosition = bestTarget.Value
                });
                reservedPositions.Add(bestTarget.Value);
            }
            else
            {
                reservedPositions.Add(pawn.Position);
            }

            // Spell ranges are measured from the planned destination, so the cast matches where
            // the pawn will be after moving.
            var castPosition = bestTarget ?? pawn.Position;

            if (IsJirayaPawn(pawn))
                TryAddJirayaHookAction(actions, state, pawn, castPosition, playerId,
                    enemyKing.Position, bfsDistances, spellTargetedPositions);
            else
                TryAddSpellAction(actions, state, pawn, castPosition, playerId, spellTargetedPositions, swappedAllyIds);
        }

        // Final pass: detect and reroute any pawns that ended at the same tile
        ResolveFinalCollisions(actions, state, aiPawns);

        return actions;
    }

    /// <summary>
    /// Up to aiPawns.Count + 1 passes, each resolving one group of pawns that share a planned tile;
    /// rerouting can create a new clash elsewhere, which a later pass picks up.
    /// </summary>
    private void ResolveFinalCollisions(PlayerActions actions, GameState state,
        List<Pawn> aiPawns)
    {
        // Build a map of each pawn's final position (where the game will move it)
        var planned = new Dictionary<string, Position>();
        // Planned positions include dash spells that move the caster, since those relocate the
        // pawn just like a move.
        foreach (var pawn in aiPawns)
            planned[pawn.Id] = GetPlannedPosition(actions, pawn);

        for (int iter = 0; iter < aiPawns.Count + 1; iter++)
        {
            // Find conflicting positions (multiple pawns targeting the same tile)
            var conflict = planned.GroupBy(kvp => kvp.Value)
                                  .FirstOrDefault(g => g.Count() > 1);
            if (conflict == null) break;

            var collidingPawnIds = conflict.Select(kvp => kvp.Key).ToList();
            var collidingPawns = collidingPawnIds
                .Select(id => aiPawns.First(p => p.Id == id))
                .ToList();

            // Priority: blocked/immobile pawns stay; movable pawns get rerouted
            var pawnStaying = collidingPawns.FirstOrDefault(p => p.IsMovementBlocked)
                ?? collidingPawns.FirstOrDefault(p => p.EffectiveMobility == 0 && !IsDashPawn(p))
                ?? collidingPawns.OrderBy(p => p.EffectiveMobility).First();

            foreach (var pawn in collidingPawns)
            {
                if (pawn.Id == pawnStaying.Id) continue;
                RerouteCollidingPawn(actions, state, pawn, planned);
            }
        }
    }

    /// <summary>
    /// Returns where the pawn is expected to end the turn: a Move target first, then the target of
    /// a caster-moving spell, else its current tile.
    /// </summary>
    private Position GetPlannedPosition(PlayerActions actions, Pawn pawn)
    {
        var moveAction = actions.Actions.FirstOrDefault(
            a => a.PawnId == pawn.Id && a.Type == ActionType.Move);
        if (moveAction != null) return moveAction.TargetPosition;

        // Dash-to-target spells move the caster via CastSpell
        var castAction = actions.Actions.FirstOrDefault(
            a => a.PawnId == pawn.Id && a.Type == ActionType.CastSpell);
        if (castAction != null)
        {
            var spell = pawn.AvailableSpells.FirstOrDefault(s => s.Id == castAction.SpellId);
            if (spell != null && spell.CasterMovesToTarget)
                return castAction.TargetPosition;
        }

        return pawn.Position;
    }

    /// <summary>
    /// Drops the pawn's move and, where needed, its spell, then sends it to its current tile if
    /// free, or else to a free reachable tile, updating planned in place so the next clash check
    /// sees it.
    /// </summary>
    private void RerouteCollidingPawn(PlayerActions actions, GameState state,
        Pawn pawn, Dictionary<string, Position> planned)
    {
        // All other pawns' planned positions are off-limits for the rerouted pawn
        var otherPositions = new HashSet<Position>(
            planned.Where(kvp => kvp.Key != pawn.Id).Select(kvp => kvp.Value));

        // Remove any conflicting move action for this pawn
        int removedMoves = actions.Actions.RemoveAll(
            a => a.PawnId == pawn.Id && a.Type == ActionType.Move);

        // Remove spell action if caster would move to target, or if it was aimed from the dropped move's tile
        int spellIdx = actions.Actions.FindIndex(
            a => a.PawnId == pawn.Id && a.Type == ActionType.CastSpell);
        // A spell is dropped if it would carry the caster onto the clashing tile, or if the
        // removed move was the tile it was aimed from; ranges chosen from that tile may no longer
        // hold. No replacement spell is added.
        if (spellIdx >= 0)
        {
            var castAction = actions.Actions[spellIdx];
            var spell = pawn.AvailableSpells.FirstOrDefault(s => s.Id == castAction.SpellId);
            if (spell != null && (spell.CasterMovesToTarget || removedMoves > 0))
                actions.Actions.RemoveAt(spellIdx);
        }

        // Current tile is free — just stay put
        if (!otherPositions.Contains(pawn.Position))
        {
            planned[pawn.Id] = pawn.Position;
            return;
        }

        // Try to find any non-conflicting reachable tile
        if (!pawn.IsMovementBlocked && pawn.EffectiveMobility > 0)
        {
            var reachable = PathFinder.GetReachableTiles(state, pawn.Position, pawn.EffectiveMobility);
            reachable.ExceptWith(otherPositions);
            if (reachable.Count > 0)
            {
                // Picks the free tile with the lowest X, then lowest Y, so the choice does not
                // depend on set enumeration order; no spell is re-added from it.
                var newTarget = reachable.OrderBy(t => t.X).ThenBy(t => t.Y).First();
                actions.Actions.Add(new GameAction
                {
                    Type = ActionType.Move,
                    PawnId = pawn.Id,
                    TargetPosition = newTarget
                });
                planned[pawn.Id] = newTarget;
                return;
            }
        }

        // No free spot — just stay in place
        planned[pawn.Id] = pawn.Position;
    }

    // ── Dash helpers ──────────────────────────────────────────────────────────

    private bool IsDashPawn(Pawn pawn)
    {
        // A dash pawn has no normal movement and at least one active spell that carries the caster
        // to its target.
        if (pawn.EffectiveMobility != 0) return false;
        return pawn.AvailableSpells.Any(s => !s.IsPassive && s.CasterMovesToTarget);
    }

    private Spell? GetDashSpell(Pawn pawn)
    {
        // Returns the first such spell in list order; HandleDashPawn relies on IsDashPawn having
        // been true so this is not null.
        return pawn.AvailableSpells.FirstOrDefault(s => !s.IsPassive && s.CasterMovesToTarget);
    }

    private bool IsKamikazePawn(Pawn pawn)
    {
        // All five spell properties must hold on the same active spell for a pawn to count as
        // kamikaze.
        return pawn.AvailableSpells.Any(s =>
            !s.IsPassive && s.SelfTarget && s.Delay > 0 && s.DestroysEnergyTiles && s.KillsCasterOnImpact);
    }

    /// <summary>
    /// Moves toward the energy spawn tile with the smallest BFS distance from the pawn; ties keep
    /// the earlier tile in the list. The king is used only when the map has no energy tiles or none
    /// is reachable.
    /// </summary>
    private Position? FindBestMoveTowardEnergy(GameState state, Pawn pawn, Position kingPos,
        HashSet<Position> occupied)
    {
        // Prefer energy tiles; fall back to king position when none exist.
        if (state.Map?.EnergySpawnLocations is { Count: > 0 } energyLocs)
        {
            var distFromPawn = PathFinder.GetBfsDistances(state, pawn.Position);
            Position? nearestEnergy = null;
            int nearestDist = int.MaxValue;
            foreach (var loc in energyLocs)
            {
                if (distFromPawn.TryGetValue(loc, out int d) && d < nearestDist)
                {
                    nearestDist = d;
                    nearestEnergy = loc;
                }
            }
            if (nearestEnergy.HasValue)
            {
                // If an energy tile was found but no reachable tile gets closer to it, null is
                // returned here without falling back to the king.
                var bfsFromEnergy = PathFinder.GetBfsDistances(state, nearestEnergy.Value);
                var reachableEnergy = PathFinder.GetReachableTiles(state, pawn.Position, pawn.EffectiveMobility);
                reachableEnergy.ExceptWith(occupied);
                return FindBestMoveToward(pawn, reachableEnergy, bfsFromEnergy);
            }
        }

        // No energy tile: fall back to general toward-king movement
        var bfsDistances = PathFinder.GetBfsDistances(state, kingPos);
        var reachable = PathFinder.GetReachableTiles(state, pawn.Position, pawn.EffectiveMobility);
        reachable.ExceptWith(occupied);
        return FindBestMoveToward(pawn, reachable, bfsDistances);
    }

    /// <summary>
    /// Chooses a dash landing inside the spell's diamond of Manhattan radius MinRange..Range around
    /// the pawn, scoring each landing by leap-BFS distance from the king and dashing only if this
    /// gets strictly closer than the current tile.
    /// </summary>
    private void HandleDashPawn(PlayerActions actions, GameState state, Pawn pawn,
        Position kingPos, string playerId,
        HashSet<Position> occupied,
        HashSet<Position> spellTargetedPositions,
        HashSet<string> swappedAllyIds)
    {
        var dashSpell = GetDashSpell(pawn)!;
        bool isSilenced = pawn.HasEffect(StatusEffectType.Silence);

        // A silenced pawn cannot dash and gets no other spell, since TryAddSpellAction also
        // refuses silenced pawns.
        if (isSilenced)
        {
            // Can't dash; stay put
            occupied.Add(pawn.Position);
            return;
        }

        // BFS from kingPos; pass occupied so path routes around confirmed planned positions
        var bfsFromKing = PathFinder.GetLeapBfsDistances(state, kingPos,
            dashSpell.MinRange, dashSpell.Range, occupied);

        // Find cheapest landing among diamond candidates (reachability from kingPos computed once)
        Position? bestLanding = null;
        int bestDist = int.MaxValue;

        // If the current tile is not reachable by leaps from the king, any reachable landing
        // counts as an improvement.
        if (!bfsFromKing.TryGetValue(pawn.Position, out int currentDist))
            currentDist = int.MaxValue;  // not reachable yet

        // Example: Range 3 and MinRange 2 scan the 25 tiles of radius 3 and skip the 5 tiles
        // nearer than 2, leaving 20 candidates.
        for (int dx = -dashSpell.Range; dx <= dashSpell.Range; dx++)
        {
            int maxDy = dashSpell.Range - Math.Abs(dx);
            for (int dy = -maxDy; dy <= maxDy; dy++)
            {
                if (Math.Abs(dx) + Math.Abs(dy) < dashSpell.MinRange) continue;

                var candidate = new Position(pawn.Position.X + dx, pawn.Position.Y + dy);
                if (!state.IsValidPosition(candidate)) continue;
                if (occupied.Contains(candidate)) continue;

                // Landings the leap BFS never reached are skipped, and only a strictly smaller
                // distance replaces the best, so ties keep the earliest tile scanned.
                if (!bfsFromKing.TryGetValue(candidate, out int dist)) continue;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestLanding = candidate;
                }
            }
        }

        if (bestLanding != null && bestDist < currentDist)
        {
            actions.Actions.Add(new GameAction
            {
                Type = ActionType.CastSpell,
                PawnId = pawn.Id,
                SpellId = dashSpell.Id,
                TargetPosition = bestLanding.Value
            });
            occupied.Add(bestLanding.Value);
        }
        else
        {
            // Stay put; try another spell from here
            occupied.Add(pawn.Position);
            TryAddSpellAction(actions, state, pawn, pawn.Position, playerId,
                spellTargetedPositions, swappedAllyIds);
        }
    }

    /// <summary>
    /// Returns the reachable tile with the smallest BFS distance, only if strictly smaller than the
    /// pawn's own. Null means stay: nothing reachable, the pawn's tile has no distance, it is
    /// already at distance 0, or no tile improves.
    /// </summary>
    private Position? FindBestMoveToward(Pawn pawn, HashSet<Position> reachable,
        Dictionary<Position, int> bfsDistances)
    {
        if (reachable.Count == 0) return null;
        if (!bfsDistances.TryGetValue(pawn.Position, out int currentDist))
            return null;
        if (currentDist == 0) return null; // already on king

        // Starting from the pawn's own distance makes an equal-distance tile not count as
        // progress.
        Position best = pawn.Position;
        int bestDist = currentDist;
        foreach (var pos in reachable)
        {
            // Tiles missing from the distance map are ignored rather than treated as far away.
            if (bfsDistances.TryGetValue(pos, out int d) && d < bestDist)
            {
                bestDist = d;
                best = pos;
            }
        }

        return best == pawn.Position ? null : best;
    }

    /// <summary>
    /// Tries the pawn's active spells in list order and adds a cast for the first one that finds a
    /// target, then stops; silenced pawns and pawns without active spells add nothing.
    /// </summary>
    private void TryAddSpellAction(PlayerActions actions, GameState state, Pawn pawn,
        Position castPosition, string playerId,
        HashSet<Position> spellTargetedPositions,
        HashSet<string> swappedAllyIds)
    {
        if (pawn.HasEffect(StatusEffectType.Silence)) return;

        var activeSpells = pawn.AvailableSpells.Where(s => !s.IsPassive).ToList();
        if (activeSpells.Count == 0) return;

        // Enemies here are pawns with a different player id, while the hook scan uses AreAllies.
        var enemyPawns = state.Pawns
            .Where(p => p.PlayerId != playerId && p.IsAlive)
            .ToList();

        var enemyKing = state.Pawns.FirstOrDefault(p => p.PlayerId != playerId && p.IsKing && p.IsAlive);

        foreach (var spell in activeSpells)
        {
            // Delayed self-target spell whose countdown is already running: skip it.
            if (spell.SelfTarget && spell.Delay > 0 &&
                (state.PendingDelayedSpells.Any(p => p.CasterId == pawn.Id && p.SpellId == spell.Id) ||
                 pawn.HasEffect(StatusEffectType.KamikazeCountdown)))
                continue;

            // Self-target spells are always usable and aim at the cast position; they are not
            // recorded in spellTargetedPositions.
            if (spell.SelfTarget)
            {
                actions.Actions.Add(new GameAction
                {
                    Type = ActionType.CastSpell,
                    PawnId = pawn.Id,
                    SpellId = spell.Id,
                    TargetPosition = castPosition
                });
                return;
            }

            // A swap needs a living enemy king to rank allies against; the chosen ally is the one
            // closest to that king that has not been swapped yet this turn.
            if (spell.Type == SpellType.Swap)
            {
                if (enemyKing == null) continue;
                var swapCandidates = state.Pawns
                    .Where(p => p.PlayerId == playerId && p.IsAlive && p.Id != pawn.Id && !swappedAllyIds.Contains(p.Id))
                    .OrderBy(p => p.Position.DistanceTo(enemyKing.Position))
                    .ToList();
                if (swapCandidates.Count == 0) continue;
                var chosenAlly = swapCandidates[0];
                swappedAllyIds.Add(chosenAlly.Id);
                swappedAllyIds.Add(pawn.Id);
                // Only allies sorted earlier already have a Move added, so later allies are
                // targeted at their current tile.
                var allyMoveForSwap = actions.Actions.FirstOrDefault(
                    a => a.Type == ActionType.Move && a.PawnId == chosenAlly.Id);
                var allyPosAfterMove = allyMoveForSwap != null
                    ? allyMoveForSwap.TargetPosition
                    : chosenAlly.Position;
                AddSpellAction(actions, pawn, spell, allyPosAfterMove, spellTargetedPositions);
                return;
            }

            // Other spells need a living enemy whose distance from the cast position is between
            // MinRange and Range, both inclusive.
            if (enemyPawns.Count == 0) continue;

            var targetsInRange = new List<Pawn>();
            foreach (var enemy in enemyPawns)
            {
                int dist = castPosition.DistanceTo(enemy.Position);
                if (dist >= spell.MinRange && dist <= spell.Range)
                    targetsInRange.Add(enemy);
            }

            if (targetsInRange.Count == 0) continue;

            // Phase 1: prefer targets not already covered by another AI pawn's spell this turn
            var freshTargets = targetsInRange
                .Where(t => !spellTargetedPositions.Contains(t.Position))
                .ToList();

            if (freshTargets.Count > 0)
            {
                // A random fresh target spreads casts across enemies instead of stacking on one
                // tile.
                var target = freshTargets[_rng.Next(freshTargets.Count)];
                AddSpellAction(actions, pawn, spell, target.Position, spellTargetedPositions);
                return;
            }

            // Phase 2: all targets already covered — pick an uncovered tile on the diamond ring
            // around enemy king, so this pawn fires fresh damage too.
            if (enemyKing != null)
            {
                var freshRingTile = FindFreshRingTile(state, castPosition, enemyKing.Position, spell, spellTargetedPositions);
                if (freshRingTile.HasValue)
                {
                    AddSpellAction(actions, pawn, spell, freshRingTile.Value, spellTargetedPositions);
                    return;
                }
            }

            // Phase 3: no fresh tile available — fall back to any valid target
            var fallback = targetsInRange[_rng.Next(targetsInRange.Count)];
            AddSpellAction(actions, pawn, spell, fallback.Position, spellTargetedPositions);
            return;
        }
    }

    /// <summary>
    /// Records the target tile so later pawns this turn prefer other tiles in phase 1 and
    /// FindFreshRingTile.
    /// </summary>
    private void AddSpellAction(PlayerActions actions, Pawn pawn, Spell spell,
        Position target, HashSet<Position> spellTargetedPositions)
    {
        spellTargetedPositions.Add(target);
        actions.Actions.Add(new GameAction
        {
            Type = ActionType.CastSpell,
            PawnId = pawn.Id,
            SpellId = spell.Id,
            TargetPosition = target
        });
    }

    /// <summary>
    /// Searches rings of growing Manhattan radius around the king, starting with the king's own
    /// tile at radius 0, and returns a random untargeted in-range tile from the first ring that has
    /// any; the radius is capped at both Range and board width.
    /// </summary>
    private Position? FindFreshRingTile(GameState state, Position castPosition,
        Position kingPos, Spell spell, HashSet<Position> spellTargetedPositions)
    {
        int maxR = Math.Min(spell.Range, state.BoardWidth);
        for (int r = 0; r <= maxR; r++)
        {
            var candidates = new List<Position>();
            for (int dx = -r; dx <= r; dx++)
            {
                for (int dy = -r; dy <= r; dy++)
                {
                    // Only tiles exactly on the ring count. Example: r = 2 yields 8 offsets such
                    // as (2,0), (1,1) and (0,-2), each then checked for validity, prior targeting
                    // and cast range.
                    if (Math.Abs(dx) + Math.Abs(dy) != r) continue;
                    var pos = new Position(kingPos.X + dx, kingPos.Y + dy);
                    if (!state.IsValidPosition(pos)) continue;
                    if (spellTargetedPositions.Contains(pos)) continue;
                    int dist = castPosition.DistanceTo(pos);
                    if (dist >= spell.MinRange && dist <= spell.Range)
                        candidates.Add(pos);
                }
            }
            if (candidates.Count > 0)
                return candidates[_rng.Next(candidates.Count)];
        }
        return null;
    }

    /// <summary>
    /// Archer and hook pawns are identified only by a substring of their id, not by their spells.
    /// </summary>
    private bool IsArcherPawn(Pawn pawn)
        => pawn.Id.Contains("_td_archer_");

    private bool IsJirayaPawn(Pawn pawn)
        => pawn.Id.Contains("_td_jiraya_");

    /// <summary>
    /// Aims the first active Displacement spell at the tile next to the caster in one cardinal
    /// direction, preferring a direction whose scan finds the enemy king, then the enemy nearest
    /// the king; with no hit it points toward the king.
    /// </summary>
    private void TryAddJirayaHookAction(PlayerActions actions, GameState state, Pawn pawn,
        Position castPosition, string playerId, Position kingPos,
        Dictionary<Position, int> bfsFromKing,
        HashSet<Position> spellTargetedPositions)
    {
        if (pawn.HasEffect(StatusEffectType.Silence)) return;

        var hook = pawn.AvailableSpells.FirstOrDefault(
            s => !s.IsPassive && s.Type == SpellType.Displacement);
        if (hook == null) return;

        // Scan length is AreaHeight for line-shaped hooks with positive height, else Range with a
        // floor of 1. Example: Range 0 and no line shape scan 1 tile.
        int scanLength = hook.Shape == SpellShape.Line && hook.AreaHeight > 0
            ? hook.AreaHeight
            : Math.Max(hook.Range, 1);

        var cardinals = new[]
        {
            new Position(0, 1), new Position(0, -1),
            new Position(1, 0), new Position(-1, 0)
        };

        Pawn? primaryTarget = null;
        var bestDir = cardinals[0];
        int bestBfsDist = int.MaxValue;
        bool foundKing = false;

        foreach (var dir in cardinals)
        {
            var hit = ScanFirstEnemy(state, castPosition, dir, scanLength, playerId);
            if (hit == null) continue;

            bool isKing = hit.IsKing;
            // Hits off the BFS map fall back to direct distance to the king, so they can still be
            // ranked.
            int bfsDist = bfsFromKing.TryGetValue(hit.Position, out int d)
                ? d
                : hit.Position.DistanceTo(kingPos);

            // Once a king is found, only later king hits with a smaller distance can replace it;
            // non-king hits are ignored.
            if (isKing && !foundKing)
            {
                foundKing = true;
                primaryTarget = hit;
                bestDir = dir;
                bestBfsDist = bfsDist;
            }
            else if (!foundKing || isKing)
            {
                if (bfsDist < bestBfsDist)
                {
                    primaryTarget = hit;
                    bestDir = dir;
                    bestBfsDist = bfsDist;
                }
            }
        }

        var aimDir = primaryTarget != null ? bestDir : PickCardinalTowardKing(state, castPosition, kingPos, bfsFromKing);
        // The cast target is the adjacent tile in the chosen direction, not the enemy's tile; if
        // that tile is off the board, no hook is cast.
        var castTarget = new Position(castPosition.X + aimDir.X, castPosition.Y + aimDir.Y);

        if (!state.IsInBounds(castTarget)) return;

        AddSpellAction(actions, pawn, hook, castTarget, spellTargetedPositions);
    }

    private Pawn? ScanFirstEnemy(GameState state, Position from, Position dir,
        int scanLength, string aiPlayerId)
    {
        // Returns the first living, non-allied, visible pawn on the nearest occupied tile along
        // the direction, stopping at the board edge.
        for (int step = 1; step <= scanLength; step++)
        {
            var check = new Position(from.X + dir.X * step, from.Y + dir.Y * step);
            if (!state.IsInBounds(check)) break;
            var occupants = state.GetPawnsAt(check);
            foreach (var p in occupants)
            {
                if (!p.IsAlive || state.AreAllies(p.PlayerId, aiPlayerId)) continue;
                if (p.HasEffect(StatusEffectType.Invisibility)) continue;
                return p;
            }
        }
        return null;
    }

    private Position PickCardinalTowardKing(GameState state, Position from, Position kingPos,
        Dictionary<Position, int> bfsFromKing)
    {
        var cardinals = new[]
        {
            new Position(0, 1), new Position(0, -1),
            new Position(1, 0), new Position(-1, 0)
        };

        var best = cardinals[0];
        int bestDist = int.MaxValue;
        foreach (var c in cardinals)
        {
            var adj = new Position(from.X + c.X, from.Y + c.Y);
            if (!state.IsInBounds(adj)) continue;
            // Tiles without a BFS distance get 10000 added, so they rank behind tiles with a BFS
            // distance below 10000. If all four neighbours are out of bounds, the first direction,
            // (0,1), is returned.
            int d = bfsFromKing.TryGetValue(adj, out int bfsDist)
                ? bfsDist
                : adj.DistanceTo(kingPos) + 10000;
            if (d < bestDist)
            {
                bestDist = d;
                best = c;
            }
        }
        return best;
    }

    /// <summary>
    /// Picks where the archer should stand: tiles are sorted into tiers by predicted enemy
    /// positions and enemy spell areas, the best non-empty tier is kept, and within it the tile
    /// farthest from the nearest predicted enemy wins.
    /// </summary>
    private Position? FindSafeTileForArcher(GameState state, Pawn archer, string aiPlayerId,
        HashSet<Position> occupied, PlayerActions? playerActions)
    {
        var enemyPawns = state.Pawns
            .Where(p => p.PlayerId != aiPlayerId && p.IsAlive &&
                        !p.HasEffect(StatusEffectType.Invisibility))
            .ToList();

        // Invisible enemies are ignored, and with no visible enemy the archer gets no target tile
        // and stays.
        if (enemyPawns.Count == 0) return null;

        // Track predicted enemy positions, accounting for planned dash moves.
        var enemyPredictedPositions = new Dictionary<string, Position>();

        foreach (var enemy in enemyPawns)
        {
            enemyPredictedPositions[enemy.Id] = enemy.Position;

            if (playerActions?.Actions == null) continue;

            // A planned caster-moving spell wins over a Move for the predicted position; otherwise
            // the Move target, else the current tile.
            var dashAction = playerActions.Actions.FirstOrDefault(
                a => a.Type == ActionType.CastSpell && a.PawnId == enemy.Id);
            if (dashAction != null)
            {
                var dashSpell = enemy.AvailableSpells.FirstOrDefault(s => s.Id == dashAction.SpellId);
                if (dashSpell != null && dashSpell.CasterMovesToTarget)
                {
                    enemyPredictedPositions[enemy.Id] = dashAction.TargetPosition;
                    continue;
                }
            }

            var moveAction = playerActions.Actions.FirstOrDefault(
                a => a.Type == ActionType.Move && a.PawnId == enemy.Id);
            if (moveAction != null)
                enemyPredictedPositions[enemy.Id] = moveAction.TargetPosition;
        }

        var immediateThreats = new HashSet<Position>(enemyPredictedPositions.Values);

        // Tiles hit by planned or pending enemy spells
        var immediateAttack   = new HashSet<Position>();
        var healingAttack     = new HashSet<Position>();

        if (playerActions?.Actions != null)
        {
            foreach (var action in playerActions.Actions.Where(a => a.Type == ActionType.CastSpell))
            {
                var pawn = enemyPawns.FirstOrDefault(e => e.Id == action.PawnId);
                if (pawn == null) continue;
                var spell = pawn.AvailableSpells.FirstOrDefault(s => s.Id == action.SpellId);
                // Only spells that hit other tiles count as attacks; self-target and caster-moving
                // casts are skipped since they are handled as positions.
                if (spell == null || spell.IsPassive || spell.SelfTarget || spell.CasterMovesToTarget) continue;

                // Areas are computed from where the caster is predicted to stand, which differs
                // from its current tile if it moves first.
                var casterPos = enemyPredictedPositions.GetValueOrDefault(pawn.Id, pawn.Position);
                var affected  = SpellExecutor.GetAffectedTiles(spell, casterPos, action.TargetPosition);
                if (spell.NoDamage) healingAttack.UnionWith(affected);
                else                immediateAttack.UnionWith(affected);
            }
        }

        foreach (var pending in state.PendingDelayedSpells)
        {
            var caster = state.Pawns.FirstOrDefault(p => p.Id == pending.CasterId);
            if (caster == null || caster.PlayerId == aiPlayerId) continue;
            var spell = caster.AvailableSpells.FirstOrDefault(s => s.Id == pending.SpellId);
            if (spell == null) continue;

            // Pending spells that resolve at the caster use the caster's current tile as impact;
            // the area is measured from the position stored when the spell was cast.
            var impactTarget = spell.ResolvesAtCasterPosition ? caster.Position : pending.TargetPosition;
            var affected = SpellExecutor.GetAffectedTiles(spell, pending.CasterPosition, impactTarget);
            if (spell.NoDamage) healingAttack.UnionWith(affected);
            else                immediateAttack.UnionWith(affected);
        }

        // Reachable tiles: free + current position as fallback
        var reachable = PathFinder.GetReachableTiles(state, archer.Position, archer.EffectiveMobility);
        reachable.ExceptWith(occupied);
        // The current tile is re-added unless reserved, so staying is always an option; an
        // immobile archer reserved earlier may find nothing and return null.
        if (!occupied.Contains(archer.Position))
            reachable.Add(archer.Position);

        if (reachable.Count == 0) return null;

        var noThreats   = new List<Position>();
        var healingOk   = new List<Position>();
        var damageOnlyOk = new List<Position>();
        var anyAttackOk = new List<Position>();
        var withDanger  = new List<Position>();

        foreach (var pos in reachable)
        {
            bool enemyLandsHere = immediateThreats.Contains(pos);
            bool inDamageSpell = immediateAttack.Contains(pos);
            bool inNoDamageSpell = healingAttack.Contains(pos);

            // Tiers, best first: no threat; only a no-damage spell area; inside a damage area but
            // with no enemy landing; enemy landing but no damage area; both enemy landing and
            // damage area.
            if (!enemyLandsHere && !inDamageSpell && !inNoDamageSpell)
                noThreats.Add(pos);
            else if (!enemyLandsHere && !inDamageSpell)
                healingOk.Add(pos);
            else if (!enemyLandsHere)
                damageOnlyOk.Add(pos);
            else if (!inDamageSpell)
                anyAttackOk.Add(pos);
            else
                withDanger.Add(pos);
        }

        var candidates = noThreats.Count > 0   ? noThreats
                       : healingOk.Count > 0   ? healingOk
                       : damageOnlyOk.Count > 0 ? damageOnlyOk
                       : anyAttackOk.Count > 0 ? anyAttackOk
                       : withDanger;

        if (candidates.Count == 0) return null;

        // Among candidates, pick the tile furthest from the nearest predicted enemy.
        Position best = candidates[0];
        int bestMinDist = -1;

        // Strict comparison keeps the first candidate on ties. Example: minimum distances 2 and 4
        // to the nearest predicted enemy pick the tile with 4.
        foreach (var pos in candidates)
        {
            int minDist = int.MaxValue;
            foreach (var epos in enemyPredictedPositions.Values)
            {
                int d = pos.DistanceTo(epos);
                if (d < minDist) minDist = d;
            }
            if (minDist > bestMinDist)
            {
                bestMinDist = minDist;
                best = pos;
            }
        }

        return best;
    }
}
