/*
 * Scores and randomly chooses a bot's draft moves (bans, picks, slot placement), its carry pawn
 * and its game plan by combining fixed per-pawn tables with personality traits. ChooseBan and
 * ChoosePick give each candidate pawn a weight, raise it to a power to widen the gaps, and pass it
 * to WeightedPick, which blends in the personality's randomness and rolls the caller's Random.
 * ChooseSlot weighs free slot indices in the same way. The energy-opener rules in ChoosePick and
 * ChooseSlot share EnergySlot, which reads DuelMapProvider once on first use, so the provider must
 * be set before the first draft call and later changes are not seen.
 */
namespace Jaldeno.Core.Bots;

using Jaldeno.Core.Models;

public static class BotDraftBrain
{
    /// <summary>
    /// Read once by EnergySlot; if it is null or returns null at that moment, the energy-slot rules
    /// stay off (-1) for as long as this type is loaded.
    /// </summary>
    public static Func<MapDefinition?>? DuelMapProvider;

    /// <summary>
    /// Base desirability used for both picks and bans; BasePickWeight returns 0.9 for ids not
    /// listed.
    /// </summary>
    private static readonly Dictionary<string, float> BaseWeights = new()
    {
        ["wakz"] = 1.30f,
        ["narkuss"] = 1.20f,
        ["sakor"] = 1.15f,
        ["joel"] = 1.05f,
        ["lyegaia"] = 1.05f,
        ["jeel"] = 1.00f,
        ["huz"] = 1.00f,
        ["jiraya"] = 0.90f,
        ["shark"] = 0.90f,
        ["gobgg"] = 0.85f,
        ["tioo"] = 0.80f,
        ["kyria"] = 0.75f,
    };

    /// <summary>
    /// Carry appetite read through EvolvePriority by ChooseCarry; unlisted ids get 1.0.
    /// </summary>
    private static readonly Dictionary<string, float> EvolveAppetite = new()
    {
        ["narkuss"] = 1.60f,
        ["sakor"] = 1.50f,
        ["kyria"] = 1.10f,
        ["shark"] = 1.05f,
        ["lyegaia"] = 1.00f,
        ["joel"] = 1.00f,
        ["huz"] = 0.80f,
        ["jiraya"] = 0.90f,
        ["tioo"] = 0.60f,
        ["gobgg"] = 0.40f,
        ["jeel"] = 0.30f,
        ["wakz"] = 0.10f,
    };

    /// <summary>
    /// Silver and Gold values returned by EvolveValue; unlisted ids get 1.0 at every level.
    /// </summary>
    private static readonly Dictionary<string, (float Silver, float Gold)> EvolvePlan = new()
    {
        ["sakor"] = (2.0f, 1.0f),
        ["narkuss"] = (1.0f, 2.2f),
        ["joel"] = (1.6f, 0.5f),
        ["kyria"] = (1.6f, 0.5f),
        ["shark"] = (0.8f, 1.6f),
        ["lyegaia"] = (0.6f, 1.6f),
        ["jiraya"] = (0.9f, 0.6f),
        ["huz"] = (0.8f, 1.0f),
        ["tioo"] = (0.5f, 0.4f),
        ["gobgg"] = (0.3f, 0f),
        ["wakz"] = (0f, 0f),
        ["jeel"] = (0f, 0f),
    };

    /// <summary>
    /// Openers that should start on the spawn nearest an energy tile.
    /// </summary>
    private static readonly HashSet<string> EnergyOpeners = new(StringComparer.Ordinal) { "kyria", "gobgg" };

    /// <summary>
    /// Yields the spawn order of the team-0, non-king spawn closest to any energy tile, or -1 when
    /// there is no map, no energy tile, no such spawn, or any exception.
    /// </summary>
    private static readonly Lazy<int> EnergySlot = new(() =>
    {
        try
        {
            var map = DuelMapProvider?.Invoke();
            if (map == null) return -1;
            var energyTiles = new List<Position>();
            for (var y = 0; y < map.Height; y++)
                for (var x = 0; x < map.Width; x++)
                    if (map.GetTile(new Position(x, y)) == TileType.Energy)
                        energyTiles.Add(new Position(x, y));
            if (energyTiles.Count == 0) return -1;

            var best = -1;
            var bestDistance = int.MaxValue;
            // Only team 0 spawns are checked, and the strict comparison keeps the first spawn on a
            // distance tie.
            foreach (var sp in map.SpawnPoints.Where(s => s.TeamIndex == 0 && !s.IsKingSpawn))
            {
                // energyTiles is known to be non-empty here, so Min cannot throw.
                var nearest = energyTiles.Min(e => e.DistanceTo(sp.Position));
                if (nearest < bestDistance)
                {
                    bestDistance = nearest;
                    best = sp.SpawnOrder;
                }
            }
            return best;
        }
        catch
        {
            return -1;
        }
    });

    /// <summary>
    /// Listed pawns return their Silver or Gold value and 0 for any other level; unlisted pawns
    /// return 1.0 whatever the level.
    /// </summary>
    public static float EvolveValue(string pawnId, EvolutionLevel level)
    {
        if (!EvolvePlan.TryGetValue(pawnId, out var plan)) return 1.0f;
        return level switch
        {
            EvolutionLevel.Silver => plan.Silver,
            EvolutionLevel.Gold => plan.Gold,
            _ => 0f,
        };
    }

    public static float BasePickWeight(string pawnId)
        => BaseWeights.TryGetValue(pawnId, out var weight) ? weight : 0.9f;

    public static float EvolvePriority(string pawnId)
        => EvolveAppetite.TryGetValue(pawnId, out var weight) ? weight : 1.0f;

    /// <summary>
    /// A pawn the personality likes (positive bias) has its base cut to 45%, so the bot seldom bans
    /// its own favourites. Example: wakz gives 1.30³ ≈ 2.20, but with a positive bias it gives
    /// 0.585³ ≈ 0.20. Returns null when nothing is left to ban.
    /// </summary>
    public static string? ChooseBan(DraftState draft, BotPersonality personality, Random rng)
    {
        var banned = draft.BannedPawns;
        var pool = draft.AvailablePawns.Where(id => !banned.Contains(id)).ToList();
        if (pool.Count == 0) return null;

        var weights = pool.Select(id =>
        {
            var baseValue = BasePickWeight(id);
            if (personality.ChampionBias.TryGetValue(id, out var bias) && bias > 0)
                baseValue *= 0.45f;
            // The 0.05 floor keeps every weight positive, and cubing widens the gap between strong
            // and weak pawns.
            return MathF.Pow(MathF.Max(0.05f, baseValue), 3.0f);
        }).ToList();

        return WeightedPick(pool, weights, personality, rng);
    }

    public static string? ChoosePick(DraftState draft, PlayerDraftState me, BotPersonality personality, IReadOnlyCollection<string> playable, Random rng)
    {
        // Drops this bot's picks and all bans; an empty playable collection means no restriction.
        var pool = draft.AvailablePawns
            .Where(id => !me.Picks.Contains(id) && !draft.BannedPawns.Contains(id))
            .Where(id => playable.Count == 0 || playable.Contains(id))
            .ToList();
        if (pool.Count == 0) return null;

        var totalSlots = Math.Max(1, draft.TotalPickPhases);
        var energySlot = EnergySlot.Value;
        // True only if the energy slot exists, lies within the slot count, and is still empty for
        // this bot.
        var energySlotFree = energySlot >= 0 && energySlot < totalSlots && me.IsSlotFree(energySlot);
        var haveOpener = me.Picks.Any(EnergyOpeners.Contains);

        var weights = pool.Select(id =>
        {
            var value = BasePickWeight(id);
            if (personality.ChampionBias.TryGetValue(id, out var bias))
                value += bias;
            // With a known energy slot, an opener is multiplied by 1.6 while that slot is free and
            // no opener is owned, and by 0.6 otherwise. Example: kyria 0.75 becomes 1.2, and
            // 1.2^2.5 ≈ 1.58 before randomness.
            if (energySlot >= 0 && EnergyOpeners.Contains(id))
                value *= energySlotFree && !haveOpener ? 1.6f : 0.6f;
            // Matches ChooseSlot, which places narkuss in slot 0 whenever it is free.
            if (id == "narkuss" && me.IsSlotFree(0))
                value *= 1.25f;
            // Trait bonuses apply only above 0.6 and add a quarter of the trait; shark can receive
            // both the Protection and the Greed bonus.
            if (personality.Aggression > 0.6f && (id == "narkuss" || id == "sakor" || id == "joel"))
                value += 0.25f * personality.Aggression;
            if (personality.Protection > 0.6f && (id == "lyegaia" || id == "jeel" || id == "shark"))
                value += 0.25f * personality.Protection;
            if (personality.Greed > 0.6f && (id == "gobgg" || id == "tioo" || id == "shark"))
                value += 0.25f * personality.Greed;
            return MathF.Pow(MathF.Max(0.05f, value), 2.5f);
        }).ToList();

        return WeightedPick(pool, weights, personality, rng);
    }

    /// <summary>
    /// Returns a free slot in [0, TotalPickPhases) or -1 if none is free. An empty id or a single
    /// free slot returns the lowest free slot without drawing from rng.
    /// </summary>
    public static int ChooseSlot(DraftState draft, PlayerDraftState me, string pawnId, BotPersonality personality, Random rng)
    {
        var totalSlots = Math.Max(1, draft.TotalPickPhases);
        var freeSlots = Enumerable.Range(0, totalSlots)
                                  .Where(me.IsSlotFree)
                                  .ToList();
        if (freeSlots.Count == 0) return -1;
        if (string.IsNullOrEmpty(pawnId) || freeSlots.Count == 1) return freeSlots[0];

        var energySlot = EnergySlot.Value;
        var energySlotFree = energySlot >= 0 && freeSlots.Contains(energySlot);

        // An energy opener takes the slot nearest the energy tile first.
        if (energySlotFree && EnergyOpeners.Contains(pawnId))
            return energySlot;
        if (pawnId == "narkuss" && freeSlots.Contains(0))
            return 0;

        // Another opener may still come up; keep the energy slot free for it.
        var openerMayCome = energySlotFree
            && !me.Picks.Any(EnergyOpeners.Contains)
            && draft.AvailablePawns.Any(id => EnergyOpeners.Contains(id) && !me.Picks.Contains(id) && !draft.BannedPawns.Contains(id));

        // centre is measured over all slots, not just the free ones. With 5 slots centre is 2, so
        // slots 1 to 3 count as middle; with 4 slots centre is 1.5, so only slots 1 and 2 do.
        var centre = (totalSlots - 1) / 2f;
        var weights = freeSlots.Select(slot =>
        {
            var value = 1f;
            var middle = Math.Abs(slot - centre) <= 1f;
            // Guards weigh 1 + 1.5·max(0.3, Protection) in the middle (1.75 at 0.5) and 0.6
            // elsewhere; flank picks mirror this using Aggression, and other pawns stay at 1.
            if (KingGuards.Contains(pawnId))
                value *= middle
                    ? 1f + 1.5f * Math.Max(0.3f, personality.Protection)
                    : 0.6f;
            else if (FlankPicks.Contains(pawnId))
                value *= middle
                    ? 0.6f
                    : 1f + Math.Max(0.3f, personality.Aggression);

            // Cuts the energy slot to a fifth of its weight so a later opener is likely to find it
            // free.
            if (openerMayCome && slot == energySlot)
                value *= 0.2f;

            // Squaring turns 1.75 against 0.6 into about 3.06 against 0.36.
            return MathF.Pow(value, 2f);
        }).ToList();

        // Same blend as WeightedPick; the weights here are always positive, so total is above
        // zero.
        var randomness = Math.Clamp(personality.Randomness, 0f, 1f);
        var total = 0f;
        for (var i = 0; i < weights.Count; i++)
        {
            weights[i] = weights[i] * (1f - randomness) + randomness;
            total += weights[i];
        }

        var pick = rng.NextDouble() * total;
        for (var i = 0; i < freeSlots.Count; i++)
        {
            pick -= weights[i];
            if (pick <= 0) return freeSlots[i];
        }
        // Reached only when float rounding leaves pick just above zero after the last slot.
        return freeSlots[freeSlots.Count - 1];
    }

    /// <summary>
    /// The highest EvolvePriority plus half the bias wins, and ties keep the earlier pick. Returns
    /// null if no id is non-empty. Example: sakor 1.50 with a bias of 0.4 scores 1.70 and beats
    /// narkuss at 1.60.
    /// </summary>
    public static string? ChooseCarry(IReadOnlyList<string> picks, BotPersonality personality)
    {
        string? best = null;
        var bestValue = float.MinValue;
        foreach (var id in picks)
        {
            if (string.IsNullOrEmpty(id)) continue;
            var value = EvolvePriority(id);
            if (personality.ChampionBias.TryGetValue(id, out var bias))
                value += bias * 0.5f;
            if (value > bestValue)
            {
                bestValue = value;
                best = id;
            }
        }
        return best;
    }

    /// <summary>
    /// Starts from a random preferred plan (GroupPush if the list is empty), then tests the
    /// overrides in order. A failed roll falls through to the next test, so one call can draw
    /// several numbers from rng.
    /// </summary>
    public static BotPlan ChoosePlan(IReadOnlyList<string> picks, BotPersonality personality, Random rng)
    {
        var plan = personality.PreferredPlans.Count > 0
            ? personality.PreferredPlans[rng.Next(personality.PreferredPlans.Count)]
            : BotPlan.GroupPush;

        var hasSpeedsters = picks.Any(p => p == "gobgg" || p == "shark" || p == "tioo");
        var hasEvolvers = picks.Any(p => p == "narkuss" || p == "sakor" || p == "jiraya");
        var hasTanks = picks.Any(p => p == "lyegaia" || p == "jeel");

        // Needs tioo and either Aggression or RiskTolerance above 0.6, then succeeds 35% of the
        // time.
        if (picks.Contains("tioo") && (personality.Aggression > 0.6f || personality.RiskTolerance > 0.6f) && rng.NextDouble() < 0.35)
            plan = BotPlan.DaggerHunt;
        else if (hasSpeedsters && personality.Greed > 0.6f && rng.NextDouble() < 0.6)
            plan = BotPlan.FarmEnergy;
        else if (hasEvolvers && personality.EvolveEagerness > 0.6f && rng.NextDouble() < 0.6)
            plan = BotPlan.EvolveCarry;
        else if (hasTanks && personality.Protection > 0.6f && rng.NextDouble() < 0.5)
            plan = BotPlan.GroupPush;

        return plan;
    }

    /// <summary>Revise the game plan between turns as the board changes.</summary>
    public static BotPlan ReconsiderPlan(GameState state, string botPlayerId, BotPlan current, BotPersonality personality, Random rng)
    {
        // A missing or dead king leaves the plan unchanged.
        var myKing = state.GetKing(botPlayerId);
        if (myKing == null || !myKing.IsAlive) return current;

        // Counts living enemy non-kings within their mobility plus one of our king; two or more
        // switch to ProtectKing unless Protection is at most 0.3.
        var enemyNearKing = state.Pawns.Count(p =>
            p.IsAlive && !p.IsKing
            && state.AreEnemies(p.PlayerId, botPlayerId)
            && p.Position.DistanceTo(myKing.Position) <= p.EffectiveMobility + 1);
        if (enemyNearKing >= 2 && personality.Protection > 0.3f)
            return BotPlan.ProtectKing;

        // Energy counts as 0 for an unknown player.
        var energy = state.GetPlayer(botPlayerId)?.Energy ?? 0;
        if (current == BotPlan.FarmEnergy && energy >= 15)
            return BotPlan.EvolveCarry;

        // RushKing needs at least two more living pawns than the enemy (for example 5 against 3)
        // and Aggression above 0.5.
        var ourAlive = state.Pawns.Count(p => p.PlayerId == botPlayerId && p.IsAlive);
        var theirAlive = state.Pawns.Count(p => p.IsAlive && state.AreEnemies(p.PlayerId, botPlayerId));
        if (ourAlive > theirAlive + 1 && personality.Aggression > 0.5f)
            return BotPlan.RushKing;

        // Leaves DaggerHunt once no living own pawn id ends in _tioo.
        if (current == BotPlan.DaggerHunt && !state.Pawns.Any(p => p.PlayerId == botPlayerId && p.IsAlive && p.Id.EndsWith("_tioo", StringComparison.Ordinal)))
            return personality.PreferredPlans.Count > 0 ? personality.PreferredPlans[rng.Next(personality.PreferredPlans.Count)] : BotPlan.GroupPush;

        // A 15% chance to redraw from the preferred plans, which may return the current plan.
        if (rng.NextDouble() < 0.15 && personality.PreferredPlans.Count > 0)
            return personality.PreferredPlans[rng.Next(personality.PreferredPlans.Count)];

        return current;
    }

    /// <summary>
    /// Each weight w becomes w·(1−r)+r, where r is the clamped Randomness; r=0 keeps the weights
    /// and r=1 makes every choice equally likely. Example: 2.2 and 0.2 with r=0.25 become 1.9 and
    /// 0.4. The weights list is changed in place.
    /// </summary>
    private static string WeightedPick(List<string> pool, List<float> weights, BotPersonality personality, Random rng)
    {
        var randomness = Math.Clamp(personality.Randomness, 0f, 1f);
        var total = 0f;
        for (var i = 0; i < weights.Count; i++)
        {
            weights[i] = weights[i] * (1f - randomness) + randomness;
            total += weights[i];
        }
        // Reached only if every blended weight is zero or below.
        if (total <= 0f) return pool[rng.Next(pool.Count)];

        var pick = rng.NextDouble() * total;
        for (var i = 0; i < pool.Count; i++)
        {
            pick -= weights[i];
            if (pick <= 0) return pool[i];
        }
        return pool[pool.Count - 1];
    }

    /// <summary>
    /// Pawns ChooseSlot favours for middle slots.
    /// </summary>
    private static readonly HashSet<string> KingGuards = new(StringComparer.Ordinal)
    {
        "jiraya", "shark", "lyegaia", "jeel", "joel",
    };

    /// <summary>
    /// Pawns ChooseSlot favours away from the middle.
    /// </summary>
    private static readonly HashSet<string> FlankPicks = new(StringComparer.Ordinal)
    {
        "wakz", "tioo", "huz", "sakor",
    };
}
