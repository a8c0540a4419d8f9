/*
 * Turns a drawn two-player ending into a win by checking a cascade of criteria and stopping at the
 * first one where the players differ. Apply accepts only a turn result whose new state is a draw
 * with exactly two players. It passes the first player as a and the second as b to Decide, then
 * clears the draw and writes the winner and tiebreak info into both the state and the result.
 * Decide chains Make calls with ??, so a later criterion is evaluated only when every earlier one
 * tied. If nothing separates the players, the fallback id decides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic;

/// <summary>
/// Critérios em cascata para desempate em fim de partida. Se tudo empatar, o vencedor de reserva
/// informado decide (regra "seed").
/// </summary>
public static class DrawTiebreak
{
    public const string PawnsAlive = "pawnsAlive";
    public const string Energy = "energy";
    public const string PawnLevels = "pawnLevels";
    public const string ClosestToKing = "closestToKing";
    public const string ResolutionOrder = "resolutionOrder";
    public const string Seed = "seed";

    /// <summary>
    /// Sentinel for "nothing measured": no king, no eligible pawn, or no lethal event. When both
    /// sides get it, Make sees equal values and passes the decision on.
    /// </summary>
    private const int NoPawn = int.MaxValue;

    /// <summary>
    /// Returns null and leaves the state untouched when the ending is not a two-player draw.
    /// </summary>
    public static TiebreakInfo? Apply(TurnResult result, string? fallbackWinnerId)
    {
        var state = result?.NewState;
        if (state == null || !state.IsDraw || state.Players == null || state.Players.Count != 2)
            return null;

        var a = state.Players[0].Id;
        var b = state.Players[1].Id;
        var info = Decide(state, result!.Events, a, b, fallbackWinnerId);

        // Runs only after Decide, because Decide reads the state before it is changed.
        state.IsDraw = false;
        state.WinnerId = info.WinnerId;
        result.WinnerId = info.WinnerId;
        result.Tiebreak = info;
        return info;
    }

    public static TiebreakInfo Decide(GameState state, List<TurnEvent>? events, string a, string b, string? fallbackWinnerId)
    {
        // Example: 3 living pawns each gives null, so energy is compared next; 5 against 4 makes a
        // the winner with WinnerValue 5 and LoserValue 4.
        var tiebreak =
            Make(PawnsAlive, LivingPawns(state, a).Count(), LivingPawns(state, b).Count(), a, b, false) ??
            Make(Energy, state.GetPlayer(a)?.Energy ?? 0, state.GetPlayer(b)?.Energy ?? 0, a, b, false) ??
            Make(PawnLevels, LivingPawns(state, a).Sum(p => (int)p.Level), LivingPawns(state, b).Sum(p => (int)p.Level), a, b, false) ??
            Make(ClosestToKing, DistanceToEnemyKing(state, events, a, b), DistanceToEnemyKing(state, events, b, a), a, b, lowerIsBetter: true) ??
            ByResolutionOrder(state, events, a, b);

        if (tiebreak != null) return tiebreak;

        // b wins the seed rule only when the fallback equals b exactly; null or any other id gives
        // the win to a.
        var winnerId = fallbackWinnerId == b ? b : a;
        return new TiebreakInfo { Rule = Seed, WinnerId = winnerId, LoserId = winnerId == a ? b : a };
    }

    /// <summary>
    /// Only living pawns count, excluding kings, summons and shadows, so every criterion built on
    /// this ignores those pieces.
    /// </summary>
    private static IEnumerable<Pawn> LivingPawns(GameState state, string playerId)
        => state.Pawns.Where(p => p.PlayerId == playerId && p.IsAlive && !p.IsKing && !p.IsSummon && !p.IsShadow);

    private static int DistanceToEnemyKing(GameState state, List<TurnEvent>? events, string playerId, string enemyId)
    {
        var king = state.GetKing(enemyId);
        if (king == null) return NoPawn;

        // Uses the position from the enemy king's last DeathEvent in this turn if there is one,
        // otherwise its current Position.
        var kingPosition = events?.OfType<DeathEvent>().LastOrDefault(e => e.PawnId == king.Id)?.DeathPosition ?? king.Position;
        var distances = LivingPawns(state, playerId)
            .Where(p => p.Position.X >= 0 && p.Position.Y >= 0)
            .Select(p => p.Position.DistanceTo(kingPosition));

        // Stays NoPawn when the player has no eligible pawn.
        var closest = NoPawn;
        foreach (var distance in distances)
            closest = Math.Min(closest, distance);
        return closest;
    }

    private static TiebreakInfo? ByResolutionOrder(GameState state, List<TurnEvent>? events, string a, string b)
    {
        var aOrder = FirstLethalOrder(state, events, a);
        var bOrder = FirstLethalOrder(state, events, b);
        // Equal orders, including neither king being killed (both NoPawn), fall through to the
        // seed rule.
        if (aOrder == bOrder) return null;

        // The player whose king fell at the lower event Order loses.
        var aDiedFirst = aOrder < bOrder;
        var winnerId = aDiedFirst ? b : a;
        var loserId = aDiedFirst ? a : b;
        return new TiebreakInfo { Rule = ResolutionOrder, WinnerId = winnerId, LoserId = loserId };
    }

    /// <summary>
    /// Lowest event Order at which this player's king was killed, or NoPawn.
    /// </summary>
    private static int FirstLethalOrder(GameState state, List<TurnEvent>? events, string playerId)
    {
        var king = state.GetKing(playerId);
        if (king == null || events == null) return NoPawn;

        var order = NoPawn;
        foreach (var evt in events)
        {
            // A duel counts through its Participants list when present. Otherwise the king must be
            // one of the two pawns, and either both died or a winner is set that is neither the
            // king nor this player.
            var lethal = evt switch
            {
                DamageEvent d => d.TargetPawnId == king.Id && d.Killed,
                DuelEvent d => d.Participants != null
                    ? d.Participants.Any(p => p.PawnId == king.Id && p.Died)
                    : (d.Pawn1Id == king.Id || d.Pawn2Id == king.Id) && (d.BothDied || (d.WinnerId != null && d.WinnerId != king.Id && d.WinnerId != playerId)),
                DeathEvent d => d.PawnId == king.Id,
                _ => false
            };
            if (lethal && evt.Order < order) order = evt.Order;
        }
        return order;
    }

    private static TiebreakInfo? Make(string rule, int aValue, int bValue, string a, string b, bool lowerIsBetter = false)
    {
        // A tie returns null so the ?? chain in Decide moves to the next criterion.
        if (aValue == bValue) return null;

        var aWins = lowerIsBetter ? aValue < bValue : aValue > bValue;
        return new TiebreakInfo
        {
            Rule = rule,
            WinnerId = aWins ? a : b,
            LoserId = aWins ? b : a,
            WinnerValue = aWins ? aValue : bValue,
            LoserValue = aWins ? bValue : aValue
        };
    }
}
