using System;
using System.Collections.Generic;
using System.Linq;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic;

public partial class TurnResolver
{
    /// <summary>
    /// Processes all pawns with IsAlive == false that weren't already processed.
    /// Called after end-of-turn kills so killer pawns are dead before
    /// ProcessDeaths runs (which only looks at IsAlive == false).
    /// </summary>
    private void ProcessEndOfTurnKills(
        GameState state,
        List<PlayerActions> allPlayerActions,
        TurnResult result)
    {
        // Casters of end-of-turn self-destruct spells are declared dead here
        foreach (var action in allPlayerActions.SelectMany(pa => pa.Spells).ToList())
        {
            var caster = state.Pawns.FirstOrDefault(p => p.Id == action.PawnId && p.IsAlive);
            if (caster == null) continue;
            var spell = caster.FindAvailableSpellById(action.SpellId);
            if (spell is not { IsPassive: false, KillsCasterEndOfTurn: true }) continue;
            Log?.Invoke($"[EndOfTurn] Killing {caster.Id} from {spell.Id} (end-of-turn self-destruct)");
            caster.IsAlive = false;
            _deathsAlreadyProcessed.Add(caster.Id);
            result.Events.Add(new DeathEvent
            {
                Order = _eventOrder++,
                PawnId = caster.Id,
                DeathPosition = caster.Position,
                EnergyDropAmount = 0,
                EndOfTurnSpellId = spell.Id
            });

            CancelDelayedSpellsForDeadPawn(state, caster, result);
        }

        ProcessDeaths(state, result);
    }

    /// <param name="excludeCC">If true, don't process CC effects (already managed in TickCCStatusEffects)</param>
    private void TickStatusEffects(GameState state, TurnResult result, bool excludeCC = false)
    {
        foreach (var pawn in state.Pawns)
        {
            if (!pawn.IsAlive) continue;

            for (int i = pawn.StatusEffects.Count - 1; i >= 0; i--)
            {
                var effect = pawn.StatusEffects[i];

                // Skip CC effects if they were handled in TickCCStatusEffects
                if (excludeCC && CCEffectTypes.Contains(effect.Type))
                    continue;

                if (effect.RemainingTurns >= 0)
                {
                    Log?.Invoke($"[TickStatusEffects] {pawn.Id} {effect.Type} RemainingTurns {effect.RemainingTurns} -> {effect.RemainingTurns - 1}");
                    effect.RemainingTurns--;

                    if (effect.RemainingTurns < 0)
                    {
                        // Effect expired (duration ended this turn)
                        result.Events.Add(new StatusEffectExpiredEvent
                        {
                            Order = _eventOrder++,
                            TargetPawnId = pawn.Id,
                            EffectType = effect.Type,
                            SourceSpellId = effect.SourceSpellId,
                            Position = pawn.Position
                        });
                        pawn.StatusEffects.RemoveAt(i);
                    }
                    else
                    {
                        // Effect ticked — still active
                        result.Events.Add(new StatusEffectTickEvent
                        {
                            Order = _eventOrder++,
                            TargetPawnId = pawn.Id,
                            EffectType = effect.Type,
                            NewRemainingTurns = effect.RemainingTurns,
                            SourceSpellId = effect.SourceSpellId,
                            SourcePawnId = effect.SourcePawnId
                        });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Processes ticking of CC effects (Stun, Paralysis, etc.) always.
    /// Called AFTER processing movements and projectiles so that pawns
    /// do NOT move DURING the turn they received the CC, but DO move the turn it ends.
    /// </summary>
    private void TickCCStatusEffects(GameState state, TurnResult result)
    {
        foreach (var pawn in state.Pawns)
        {
            if (!pawn.IsAlive) continue;

            for (int i = pawn.StatusEffects.Count - 1; i >= 0; i--)
            {
                var effect = pawn.StatusEffects[i];

                if (!CCEffectTypes.Contains(effect.Type)) continue;

                if (effect.RemainingTurns >= 0)
                {
                    effect.RemainingTurns--;

                    if (effect.RemainingTurns <= 0)
                    {
                        // Effect expired — at end of turn, pawn can move again
                        result.Events.Add(new StatusEffectExpiredEvent
                        {
                            Order = _eventOrder++,
                            TargetPawnId = pawn.Id,
                            EffectType = effect.Type,
                            SourceSpellId = effect.SourceSpellId,
                            Position = pawn.Position
                        });
                        pawn.StatusEffects.RemoveAt(i);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Removes status effects that reached RemainingTurns == 0 (last turn
    /// of duration).
    /// </summary>
    private void CleanupExpiredEffects(GameState state, TurnResult result)
    {
        foreach (var pawn in state.Pawns)
        {
            for (int i = pawn.StatusEffects.Count - 1; i >= 0; i--)
            {
                var effect = pawn.StatusEffects[i];

                // Effects with RemainingTurns == 0 have reached their last turn of duration
                // and should be removed at end of turn (after full passage)
                if (effect.RemainingTurns == 0)
                {
                    Log?.Invoke($"[CleanupExpiredEffects] {pawn.Id} {effect.Type} expired (RemainingTurns==0)");

                    // Rollback special effects
                    if (effect.Type == StatusEffectType.BrokenShield)
                    {
                        pawn.ShieldPerTurn = 0;
                        pawn.Shield = 0;
                    }

                    result.Events.Add(new StatusEffectExpiredEvent
                    {
                        Order = _eventOrder++,
                        TargetPawnId = pawn.Id,
                        EffectType = effect.Type,
                        SourceSpellId = effect.SourceSpellId,
                        Position = pawn.Position
                    });
                    pawn.StatusEffects.RemoveAt(i);
                }
            }
        }
    }

    private void ApplyMovements(
        GameState state,
        List<GameAction> movements,
        TurnResult result)
    {
        // Pawns with LeavesShadowOnMove who actually moved: collect for shadow spawn after the loop
        // (Spawning during the loop can break pending moves because mutating state.Pawns)
        var shadowsToSpawn = new List<(Pawn owner, Position origin, Spell shadowSpell)>();

        foreach (var move in movements)
        {
            var pawn = state.Pawns.FirstOrDefault(p => p.Id == move.PawnId);
            if (pawn == null || !pawn.IsAlive) continue;
            if (pawn.HasEffect(StatusEffectType.Paralysis)) continue;
            if (pawn.HasEffect(StatusEffectType.Freeze)) continue;
            if (pawn.HasEffect(StatusEffectType.Immobile)) continue;
            if (pawn.HasEffect(StatusEffectType.Stun)) continue;

            bool bombMarkMove = PathFinder.IsBombMarkMove(state, pawn, move.TargetPosition);
            // Cross-validation: never accept move outside mobility
            if (!bombMarkMove && pawn.Position.DistanceTo(move.TargetPosition) > pawn.EffectiveMobility) continue;

            if (state.IsValidPosition(move.TargetPosition))
            {
                var from = pawn.Position;
                var path = (!bombMarkMove && ComputeMovePaths)
                    ? FindPath(state, from, move.TargetPosition)
                    : new List<Position> { from, move.TargetPosition };
                pawn.Position = move.TargetPosition;

                result.Events.Add(new MoveEvent
                {
                    Order = _eventOrder++,
                    PawnId = pawn.Id,
                    From = from,
                    To = move.TargetPosition,
                    Path = path,
                    Mobility = pawn.EffectiveMobility,
                    PlayerId = pawn.PlayerId,
                    IsBombMarkTeleport = bombMarkMove
                });

                // If the pawn actually left its tile and has
                // LeavesShadowOnMove: mark for shadow spawn after the loop
                if (from != move.TargetPosition)
                {
                    var shadowSpell = pawn.FindAvailableSpell(s => s.LeavesShadowOnMove);
                    if (shadowSpell != null)
                        shadowsToSpawn.Add((pawn, from, shadowSpell));
                }
            }
        }

        foreach (var (owner, origin, shadowSpell) in shadowsToSpawn)
        {
            bool ownTileOccupied = state.Pawns.Any(p => p.IsAlive && p.Id != owner.Id && p.Position == origin && state.AreAllies(p.PlayerId, owner.PlayerId));
            if (ownTileOccupied) continue; // no shadow if an ally stands on the origin tile

            LeaveShadowClone(state, owner, origin, shadowSpell, result);
        }
    }

    /// <summary>
    /// Creates a shadow clone for the owner at the tile it left. MUST be called
    /// AFTER the movement loop to avoid mutating state.Pawns while moves
    /// read mutable indices.
    /// </summary>
    private void LeaveShadowClone(GameState state, Pawn owner, Position originTile,
                                  Spell shadowSpell, TurnResult result)
    {
        // Deterministic ID for multiplayer parity
        int shadowCount = state.Pawns.Count(p => p.IsShadow && p.SummonOwnerPawnId == owner.Id);
        var shadowId = $"{owner.Id}_shadow_{state.TurnNumber}_{shadowCount}";

        var spellsCopy = owner.AvailableSpells.Where(s => s.IsPassive && s.EnergyStealPerEnemy > 0).ToList();
        var shadow = new Pawn
        {
            Id = shadowId,
            Name = owner.Name,
            PlayerId = owner.PlayerId,
            TeamId = owner.TeamId,
            Class = owner.Class,
            Position = originTile,
            IsAlive = true,
            Mobility = 0,
            Level = EvolutionLevel.Bronze,
            SkinId = owner.SkinId,
            DuelScore = _duelCalculator.GetEffectiveDuelScore(owner),
            EnergyDropOverride = 1,
            IsSummon = true,
            IsShadow = true,
            SummonOwnerPawnId = owner.Id,
            IsAllyTargetable = false,
            StatusEffects = new(),
            Spells = spellsCopy
        };

        state.Pawns.Add(shadow);
        _aliveAtTurnStart.Add(shadowId);

        result.Events.Add(new SummonEvent
        {
            Order = _eventOrder++,
            CasterId = owner.Id,
            SpellId = shadowSpell.Id,
            SummonPawnId = shadowId,
            SpawnPosition = originTile,
            IsShadow = true
        });
    }

    private static bool AnyTwoAlivePawnsShareATile(GameState state)
    {
        var pawns = state.Pawns;
        for (int i = 0; i < pawns.Count; i++)
        {
            if (!pawns[i].IsAlive) continue;
            var pos = pawns[i].Position;
            for (int j = i + 1; j < pawns.Count; j++)
            {
                if (pawns[j].IsAlive && pawns[j].Position == pos)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Syncs shadow DuelScore with its owner pawn.
    /// Removes duel modifiers from the shadow, then copies the owner's effective value.
    /// </summary>
    private void SyncShadowDuelScores(GameState state)
    {
        foreach (var shadow in state.Pawns.Where(p => p.IsShadow && p.IsAlive))
        {
            Pawn? owner = null;
            foreach (var p in state.Pawns)
            {
                if (p.Id == shadow.SummonOwnerPawnId)
                {
                    owner = p;
                    break;
                }
            }
            if (owner == null || !owner.IsAlive) continue;

            shadow.StatusEffects.RemoveAll(e => e.Type == StatusEffectType.DuelBonus || e.Type == StatusEffectType.DuelMalus);
            shadow.DuelScore = _duelCalculator.GetEffectiveDuelScore(owner);
        }
    }

    private List<Position> FindPath(GameState state, Position from, Position to)
    {
        if (from == to) return new List<Position> { from };

        // BFS to find path (Manhattan passability — diagonal movements invalid).
        var dirs = new[] { new Position(0, 1), new Position(0, -1), new Position(1, 0), new Position(-1, 0) };
        var visited = new Dictionary<Position, Position>();
        var queue = new Queue<Position>();
        queue.Enqueue(from);
        visited[from] = from;

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (current == to)
            {
                // Build path
                var path = new List<Position>();
                var cur = to;
                while (cur != from)
                {
                    path.Add(cur);
                    cur = visited[cur];
                }
                path.Add(from);
                path.Reverse();
                return path;
            }

            foreach (var dir in dirs)
            {
                var next = current + dir;
                if (visited.ContainsKey(next)) continue;
                if (!state.IsValidPosition(next)) continue;

                visited[next] = current;
                queue.Enqueue(next);
            }
        }

        return new List<Position> { from, to };
    }

    private void CollectEnergy(GameState state, TurnResult result)
    {
        var collected = new List<EnergyPickup>();

        foreach (var pickup in state.EnergyPickups)
        {
            var pawnOnTile = state.GetPawnAt(pickup.Position);
            if (pawnOnTile == null) continue;

            var player = state.Players.First(p => p.Id == pawnOnTile.PlayerId);
            // In TD, only the host player (slot 0) can collect orbs
            if (state.IsTowerDefense && player.SlotIndex != 0) continue;

            var realAmount = pickup.Amount * HarvestMultiplier(pawnOnTile);
            player.Energy += realAmount;
            player.TotalOrbsCollected += realAmount;
            collected.Add(pickup);

            result.Events.Add(new EnergyCollectedEvent
            {
                Order = _eventOrder++,
                PlayerId = player.Id,
                PawnId = pawnOnTile.Id,
                Position = pickup.Position,
                Amount = realAmount,
                IsFromDeath = pickup.IsFromDeath
            });
        }

        foreach (var pickup in collected)
            state.EnergyPickups.Remove(pickup);
    }

    /// <summary>Multiplier applied to collected orbs based on DoubleHarvest status on the pawn.</summary>
    private static int HarvestMultiplier(Pawn pawn)
    {
        var dh = pawn.StatusEffects.FirstOrDefault(e => e.Type == StatusEffectType.DoubleHarvest);
        if (dh == null) return 1;
        return dh.Value > 0 ? dh.Value : 2; // Value <= 0 → default multiplier 2
    }

    /// <summary>
    /// Identifier for comparing whether two pawns are allies in 2v2 mode.
    /// Free lobby / 1v1: returns the PlayerId itself (2 sides in 1v1).
    /// 2v2 mode: returns the string "team_N" using Player.TeamId.
    /// </summary>
    private string GetTeamKey(GameState state, Pawn pawn)
    {
        if (state.Mode == GameMode.Teams2v2)
        {
            var p = state.GetPlayer(pawn.PlayerId);
            if (p != null && p.TeamId >= 0)
                return "team_" + p.TeamId;
        }
        return pawn.PlayerId;
    }
}
