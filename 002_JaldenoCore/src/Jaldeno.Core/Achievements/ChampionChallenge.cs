/*
 * Defines per-champion challenges as a static table, where each entry ties a champion and a stat
 * to an icon and a base value. Keys for stored progress and for localization are built from the
 * champion and stat names. A stat value maps to a tier through one shared list of multipliers of
 * the base. The current and next tier boundaries are derived from the same list, so the three tier
 * methods agree with each other.
 */
using System.Collections.Generic;

namespace Jaldeno.Core.Achievements
{
    public sealed class ChampionChallengeDef
    {
        public string Champion { get; }
        public string Stat { get; }
        public string Icon { get; }
        /// <summary>
        /// Base is the value needed for tier 1. Every later boundary scales it by an entry of
        /// TierMultipliers.
        /// </summary>
        public long Base { get; }

        public ChampionChallengeDef(string champion, string stat, string icon, long baseValue)
        {
            Champion = champion;
            Stat = stat;
            Icon = icon;
            Base = baseValue;
        }

        /// <summary>
        /// This is the same as Key(Champion, Stat). For the first table entry it is
        /// "ch.narkuss.banana_kills".
        /// </summary>
        public string Key => ChampionChallenges.Key(Champion, Stat);
        /// <summary>
        /// This uses "eternal." rather than Prefix, so the same entry gives
        /// "eternal.narkuss.banana_kills".
        /// </summary>
        public string LocKey => "eternal." + Champion + "." + Stat;
    }

    public static class ChampionChallenges
    {
        public const string Prefix = "ch.";

        public const string Evolves = "evolves";
        public const string Casts = "casts";
        public const string Energy = "energy";
        public const string Duels = "duels";

        /// <summary>
        /// Joins the parts with dots. Champion "jeel" and stat "crystal8" give "ch.jeel.crystal8".
        /// </summary>
        public static string Key(string champion, string stat) => Prefix + champion + "." + stat;

        /// <summary>
        /// Scans All in order and copies matching entries into a new list on each call. Entries
        /// keep their table order, and an unknown champion yields an empty list rather than null.
        /// </summary>
        public static List<ChampionChallengeDef> For(string champion)
        {
            var list = new List<ChampionChallengeDef>();
            foreach (ChampionChallengeDef d in All)
                if (d.Champion == champion)
                    list.Add(d);
            return list;
        }

        // Tier of a value: 0 when locked, then one more for each multiplier reached.
        // Every boundary is multiplier * base.
        public static readonly long[] TierMultipliers = { 1, 3, 6, 10, 15, 25, 40, 60, 100, 150 };

        /// <summary>
        /// Sets the tier to one past the index of the last multiplier reached. Because the
        /// multipliers ascend, this equals the number of multipliers reached. With base 3 and value
        /// 20, the boundaries 3, 9 and 18 are reached but 30 is not, giving tier 3. Any value below
        /// the base gives 0.
        /// </summary>
        public static int TierOf(long value, long baseValue)
        {
            int tier = 0;
            for (int i = 0; i < TierMultipliers.Length; i++)
                if (value >= TierMultipliers[i] * baseValue)
                    tier = i + 1;
            return tier;
        }

        /// <summary>
        /// Returns the boundary of the tier above the current one, so base 3 and value 20 give 10 *
        /// 3 = 30. Once the top tier is reached, at a value of at least 150 * base, it returns -1
        /// because no further boundary exists.
        /// </summary>
        public static long NextThreshold(long value, long baseValue)
        {
            int tier = TierOf(value, baseValue);
            return tier < TierMultipliers.Length ? TierMultipliers[tier] * baseValue : -1;
        }

        /// <summary>
        /// Returns the boundary already passed, 6 * 3 = 18 for base 3 and value 20, or 0 while the
        /// challenge is locked. It uses the same TierOf result as NextThreshold, so the two values
        /// bracket the value.
        /// </summary>
        public static long CurrentThreshold(long value, long baseValue)
        {
            int tier = TierOf(value, baseValue);
            return tier == 0 ? 0 : TierMultipliers[tier - 1] * baseValue;
        }

        /// <summary>
        /// The order here sets the order that For returns. Each of the twelve champions has exactly
        /// three entries, such as tioo needing 25 stolen for tier 1.
        /// </summary>
        public static readonly ChampionChallengeDef[] All =
        {
            new ChampionChallengeDef("narkuss", "banana_kills",    "banana",    3),
            new ChampionChallengeDef("narkuss", "jetpack_multi",   "jetpack",   1),
            new ChampionChallengeDef("narkuss", "god_duels",       "god",       2),

            new ChampionChallengeDef("jeel", "crystal8",           "crystal",   1),
            new ChampionChallengeDef("jeel", "kingdom_multi",      "kingdom",   1),
            new ChampionChallengeDef("jeel", "king_frozen",        "decristal", 2),

            new ChampionChallengeDef("sakor", "slash_kills",       "slash",     3),
            new ChampionChallengeDef("sakor", "slimed",            "slime",     5),
            new ChampionChallengeDef("sakor", "swag_bonus",        "swag",      3),

            new ChampionChallengeDef("tioo", "stolen",             "steal",     25),
            new ChampionChallengeDef("tioo", "shadows",            "shadow",    5),
            new ChampionChallengeDef("tioo", "duels_won",          "dagger",    3),

            new ChampionChallengeDef("wakz", "arrow_kills",        "arrow",     3),
            new ChampionChallengeDef("wakz", "sound_king",         "sound",     3),
            new ChampionChallengeDef("wakz", "laser_multi",        "laser",     1),

            new ChampionChallengeDef("shark", "swap_saves",        "swap",      2),
            new ChampionChallengeDef("shark", "shield_saves",      "shield",    3),
            new ChampionChallengeDef("shark", "harvest_extra",     "doubleHarvest", 25),

            new ChampionChallengeDef("kyria", "cat_paralyzed",     "kyria_minou",   5),
            new ChampionChallengeDef("kyria", "dog_kills",         "kyria_toutou",  3),
            new ChampionChallengeDef("kyria", "charge_king",       "kyria_attaque", 1),

            new ChampionChallengeDef("gobgg", "boom_kills",        "boom",      3),
            new ChampionChallengeDef("gobgg", "boom_multi",        "boom",      1),
            new ChampionChallengeDef("gobgg", "rock_saves",        "rock",      3),

            new ChampionChallengeDef("jiraya", "hooked",           "hook",        5),
            new ChampionChallengeDef("jiraya", "hook_duel",        "hook",        2),
            new ChampionChallengeDef("jiraya", "hook_gold_multi",  "hook_gold",   1),

            new ChampionChallengeDef("joel", "mark_kills",         "joel_marque", 3),
            new ChampionChallengeDef("joel", "bond_duels",         "joel_bond",   2),
            new ChampionChallengeDef("joel", "bond_dodges",        "joel_bond",   2),

            new ChampionChallengeDef("lyegaia", "states_cleansed", "lyegaia_cleanse",     5),
            new ChampionChallengeDef("lyegaia", "flower_saves",    "lyegaia_shield",      3),
            new ChampionChallengeDef("lyegaia", "zombie_kills",    "lyegaia_resurrect",   2),

            new ChampionChallengeDef("huz",     "bomb_multi",      "huz_bomb",            1),
            new ChampionChallengeDef("huz",     "burrow_jumps",    "huz_burrow",          2),
            new ChampionChallengeDef("huz",     "detonate_kills",  "huz_detonate",        3),
        };
    }
}
