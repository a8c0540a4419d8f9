using System.Collections.Generic;
using System.Linq;

namespace Jaldeno.Core.Models;

public class TurnResult
{
    public GameState NewState { get; set; } = new();
    public List<TurnEvent> Events { get; set; } = new();
    public string? WinnerId { get; set; }
    public TiebreakInfo? Tiebreak { get; set; }
    public string? EndReason { get; set; }

    /// <summary>
    /// Creates a player-specific view of the turn result.
    /// Invisible enemies are hidden with custom effective rules per event type.
    /// </summary>
    public TurnResult FilterForPlayer(string playerId, GameState? state = null, bool hideSecrets = true)
    {
        // Enemies already invisible at the start of the turn (state) stay hidden until revealed.
        var hiddenInvisible = new HashSet<string>(state?.Pawns
            .Where(p => p.HasEffect(StatusEffectType.Invisibility) && !IsAllyOf(GetPawnOwner(p.Id), playerId, state))
            .Select(p => p.Id) ?? Enumerable.Empty<string>());
        // If state is null, no pawn starts out hidden, and only exact owner matches count as
        // allies.
        var filteredEvents = new List<TurnEvent>(Events.Count);

        // Sorted on a copy. OrderBy is stable, so events with equal Order keep their list order.
        // An event sorted before an Invisibility apply is still shown in full.
        foreach (var evt in Events.OrderBy(e => e.Order).ToList())
        {
            // Track visibility
            if (evt is StatusEffectAppliedEvent applied
                && applied.EffectType == StatusEffectType.Invisibility)
            {
                // Only hide enemy invisibility
                if (!IsAllyOf(GetPawnOwner(applied.TargetPawnId), playerId, state))
                    hiddenInvisible.Add(applied.TargetPawnId);
            }
            else if (evt is RevealEvent revealed)
            {
                // After a reveal, later events for this pawn pass through again.
                hiddenInvisible.Remove(revealed.PawnId);
            }
            else if (evt is StatusEffectExpiredEvent expired
                && expired.EffectType == StatusEffectType.Invisibility)
            {
                hiddenInvisible.Remove(expired.TargetPawnId);
            }

            // MoveEvent: hide moves of hidden enemies
            if (evt is MoveEvent move)
            {
                // Moves of hidden enemies are dropped entirely rather than masked.
                if (hiddenInvisible.Contains(move.PawnId)) continue;
                filteredEvents.Add(evt);
                continue;
            }

            // EnergyCollectedEvent: hide pickups of hidden enemies
            if (evt is EnergyCollectedEvent collected)
            {
                if (hiddenInvisible.Contains(collected.PawnId)) continue;
                filteredEvents.Add(evt);
                continue;
            }

            // EnergyStealEvent: hide source position for hidden enemies
            if (evt is EnergyStealEvent esteal)
            {
                if (!hiddenInvisible.Contains(esteal.SourcePawnId))
                {
                    filteredEvents.Add(evt);
                    continue;
                }
                // The steal itself stays visible, including the target's loss. Only the source
                // position is replaced with (-1, -1).
                filteredEvents.Add(new EnergyStealEvent
                {
                    Order = esteal.Order,
                    SourcePawnId = esteal.SourcePawnId,
                    TargetPawnId = esteal.TargetPawnId,
                    SpellId = esteal.SpellId,
                    Amount = esteal.Amount,
                    TargetLoss = esteal.TargetLoss,
                    SourcePosition = new Position(-1, -1),
                    TargetPosition = esteal.TargetPosition,
                });
                continue;
            }

            // Delayed spell CASTS by enemy with hidden target: hide the target tile.
            // The cast VFX may still play from the caster position.
            if (evt is SpellCastEvent sce
                && sce.IsDelayed
                && sce.IsTargetHidden
                && !IsAllyOf(GetPawnOwner(sce.CasterId), playerId, state))
            {
                // Only the listed properties are carried into the copy. Any other SpellCastEvent
                // property takes its default here.
                filteredEvents.Add(new SpellCastEvent
                {
                    Order = sce.Order,
                    CasterId = sce.CasterId,
                    SpellId = sce.SpellId,
                    TargetPosition = new Position(-1, -1), // <-- hide target
                    AffectedTiles = new List<Position>(),  // <-- hide affected area
                    CasterPosition = sce.CasterPosition,   // <-- keep: player knows caster was there
                    IsDelayed = sce.IsDelayed,
                    IsTargetHidden = true,
                    DashFromPosition = sce.DashFromPosition,
                    SpellAreaHeight = sce.SpellAreaHeight,
                    SimultaneousGroupId = sce.SimultaneousGroupId,
                    IsSimultaneousMovementPhase = sce.IsSimultaneousMovementPhase,
                });
                continue;
            }

            // Default: show everything
            filteredEvents.Add(evt);
        }

        // Override: if an enemy pawn is invisible, always hide its final position.
        var filteredState = NewState.Clone();
        // This runs on the final state, independent of the event tracking above: any enemy still
        // invisible in NewState loses its position, and NewState itself stays untouched.
        foreach (var pawn in filteredState.Pawns)
        {
            if (!IsAllyOf(GetPawnOwner(pawn.Id), playerId, state) && pawn.HasEffect(StatusEffectType.Invisibility))
                pawn.Position = new Position(-1, -1);
        }

        // With hideSecrets false, hidden enemy tile effects and hidden-target pending spells
        // remain in the returned state.
        if (hideSecrets)
        {
            // Alliances are checked against the start-of-turn state. When that is null,
            // HideEnemySecrets falls back to the filtered state.
            GameStateFilter.HideEnemySecrets(filteredState, playerId, state);
        }

        return new TurnResult
        {
            NewState = filteredState,
            Events = filteredEvents,
            WinnerId = WinnerId,
            Tiebreak = Tiebreak,
            EndReason = EndReason
        };
    }

    /// <summary> Returns true if ownerPlayer is the same as playerId or an ally. </summary>
    internal static bool IsAllyOf(string ownerPlayer, string playerId, GameState? state)
    {
        // An exact owner match counts as an ally even without a state. With no state, nothing else
        // does.
        if (ownerPlayer == playerId) return true;
        if (state == null) return false;
        return state.AreAllies(ownerPlayer, playerId);
    }

    /// <summary> Extract player id from pawn id like "player1_0". </summary>
    internal static string GetPawnOwner(string pawnId)
    {
        if (string.IsNullOrEmpty(pawnId)) return string.Empty;
        var idx = pawnId.IndexOf('_');
        // "player1_0" gives "player1", "a_b_c" gives "a", and an id with no underscore is returned
        // whole.
        return idx < 0 ? pawnId : pawnId[..idx];
    }
}

// ───────────────────────────────────────────────────────────────
// Stateless filtering helpers operating on in-memory objects only.
// ───────────────────────────────────────────────────────────────

public static class GameStateFilter
{
    /// <summary>
    /// Return a deep-cloned, fog-of-war filtered copy of <paramref name="state"/>
    /// for <paramref name="observerPlayerId"/>. Hides enemy invisibility-final
    /// positions and HideFromOpponent pending spells. Side-effect free on the
    /// original state.
    /// </summary>
    public static GameState FilterForObserver(GameState state, string observerPlayerId)
    {
        // A null state gives null back, even though the return type is non-nullable.
        if (state == null) return null!;
        var filtered = state.Clone();
        foreach (var pawn in filtered.Pawns)
        {
            // Ownership and alliances are read from the unfiltered state, so masking positions
            // cannot affect them.
            if (!TurnResult.IsAllyOf(TurnResult.GetPawnOwner(pawn.Id), observerPlayerId, state)
                && pawn.HasEffect(StatusEffectType.Invisibility))
            {
                pawn.Position = new Position(-1, -1);
            }
        }
        // Hiding here depends on the caster being invisible in the original state, and both
        // positions are masked.
        foreach (var pending in filtered.PendingDelayedSpells)
        {
            if (!TurnResult.IsAllyOf(TurnResult.GetPawnOwner(pending.CasterId), observerPlayerId, state))
            {
                // Hide pending spell positions from the observer when the caster is invisible.
                // The caster's OWN observer sees their pending spell; opponents do not.
                var casterPawn = state.Pawns.FirstOrDefault(p => p.Id == pending.CasterId);
                // If the caster pawn is not found, the pending spell's positions stay visible
                // here.
                if (casterPawn != null && casterPawn.HasEffect(StatusEffectType.Invisibility))
                {
                    pending.TargetPosition = new Position(-1, -1);
                    pending.CasterPosition = new Position(-1, -1);
                }
            }
        }
        // This runs after the loop above, so IsTargetHidden enemy spells lose their target
        // position even when the caster is visible.
        HideEnemySecrets(filtered, observerPlayerId, state);
        return filtered;
    }

    /// <summary>
    /// Strip enemy IsTargetHidden delayed spells and enemy IsHidden tile effects
    /// from an already-filtered state. Used by <see cref="FilterForObserver"/>
    /// but exposed publicly so callers that already hold a cloned filtered state
    /// can apply the same fog-of-war policy with a single line of code.
    /// </summary>
    public static void HideEnemySecrets(GameState filtered, string observerPlayerId, GameState? allianceState)
    {
        if (filtered == null) return;
        // Alliances come from allianceState when given, otherwise from the filtered copy.
        var alliances = allianceState ?? filtered;
        foreach (var pending in filtered.PendingDelayedSpells)
        {
            if (pending.IsTargetHidden
                && !TurnResult.IsAllyOf(TurnResult.GetPawnOwner(pending.CasterId), observerPlayerId, alliances))
            {
                pending.TargetPosition = new Position(-1, -1);
            }
        }
        // Hidden enemy tile effects are removed rather than masked. Null entries are kept.
        filtered.TileEffects.RemoveAll(te => te != null
            && te.IsHidden
            && !TurnResult.IsAllyOf(TurnResult.GetPawnOwner(te.SourcePawnId), observerPlayerId, alliances));
    }
}
