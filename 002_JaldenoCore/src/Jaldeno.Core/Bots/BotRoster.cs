/*
 * Builds the fixed cast of bot opponents once, on first use, from a static table of name,
 * archetype and seed rating. Each entry's lowercased name becomes its slug. The slug feeds both
 * the user id derivation and a hash-based jitter. That jitter is applied to a fresh copy of the
 * archetype's baseline personality. A lazily built dictionary keyed by user id backs the bot
 * checks and lookups. Opponent picking ranks the roster by distance from a target rating and draws
 * at random from the nearest few.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jaldeno.Core.Bots
{
    /// <summary>
    /// The named cast of NPC opponents. Identities and ranks come from a curated
    /// list; personalities are NOT hand-tuned per bot — each gets its archetype's
    /// baseline plus a deterministic hash-derived jitter (see <see cref="Build"/>),
    /// so no coordination of personality points is needed, each bot's style is
    /// genuinely its own, and the tone is stable across restarts (no timestamps).
    /// </summary>
    public static class BotRoster
    {
        /// <summary>
        /// The ONLY near-hand-authored knob left: each bot's identity (name +
        /// archetype + seed ELO).
        /// </summary>
        private readonly struct Entry
        {
            public string Username { get; }
            public Archetype Type { get; }
            public int SeedElo { get; }

            public Entry(string username, Archetype type, int seedElo)
            {
                Username = username;
                Type = type;
                SeedElo = seedElo;
            }
        }

        /// <summary>
        /// The member name is stored on each profile through ToString, so renaming a member changes
        /// the Archetype string the profile carries.
        /// </summary>
        private enum Archetype
        {
            Rusher, Turtle, Farmer, Scaler, Chaotic, Balanced, Sniper, Swarm,
        }

        /// <summary>50 bots with seed ratings from 490 up to 1200.</summary>
        private static readonly Entry[] Entries =
        {
            new("Krazoul",    Archetype.Rusher,   920),
            new("Miskaa",     Archetype.Turtle,   780),
            new("PtitGob",    Archetype.Farmer,   850),
            new("Vhalen",     Archetype.Scaler,   1040),
            new("NoodleZ",    Archetype.Chaotic,  610),
            new("Tarkonis",   Archetype.Balanced, 970),
            new("LilSnip",    Archetype.Sniper,   880),
            new("Brumaire",   Archetype.Swarm,    950),
            new("Zeyko",      Archetype.Rusher,   710),
            new("Marnie_B",   Archetype.Turtle,   900),
            new("OrbeFou",    Archetype.Farmer,   660),
            new("Sylvestro",  Archetype.Scaler,   1120),
            new("Wobblee",    Archetype.Chaotic,  540),
            new("Kaptn",      Archetype.Balanced, 830),
            new("FlecheBleue", Archetype.Sniper,  1010),
            new("Ruchette",   Archetype.Swarm,    760),
            new("Doryan",     Archetype.Rusher,   1180),
            new("PapyTank",   Archetype.Turtle,   630),
            new("Grattouille", Archetype.Farmer,  990),
            new("Ombreline",  Archetype.Scaler,   870),
            new("Bzzt",       Archetype.Chaotic,  580),
            new("Melvyn_R",   Archetype.Balanced, 1060),
            new("Longuevue",  Archetype.Sniper,   740),
            new("Fourmiz",    Archetype.Swarm,    910),
            new("Rakhal",     Archetype.Rusher,   800),
            new("Coquillou",  Archetype.Turtle,   1080),
            new("Pioche42",   Archetype.Farmer,   700),
            new("Nyxara",     Archetype.Scaler,   960),
            new("Patapouf",   Archetype.Chaotic,  490),
            new("Elrik",      Archetype.Balanced, 1150),
            new("Silencieux", Archetype.Sniper,   820),
            new("Meutee",     Archetype.Swarm,    680),
            new("Torvald",    Archetype.Rusher,   1030),
            new("Muraille",   Archetype.Turtle,   940),
            new("Glaneur",    Archetype.Farmer,   1110),
            new("Ascendo",    Archetype.Scaler,   650),
            new("Wibble",     Archetype.Chaotic,   720),
            new("Janneke",    Archetype.Balanced,  890),
            new("PortePlume", Archetype.Sniper,    1200),
            new("Essaim",     Archetype.Swarm,     570),
            new("Bourrin33",  Archetype.Rusher,    860),
            new("Carapaton",  Archetype.Turtle,    1000),
            new("Ramasseur",  Archetype.Farmer,    790),
            new("Cendrion",   Archetype.Scaler,    930),
            new("Zigzag",     Archetype.Chaotic,   670),
            new("Auberon",    Archetype.Balanced,  1100),
            new("OeilDeLynx", Archetype.Sniper,    620),
            new("Nuee",       Archetype.Swarm,     840),
            new("Malko",      Archetype.Rusher,    980),
            new("Tortuga",    Archetype.Turtle,    750),
        };

        /// <summary>Baseline personality per archetype; jitter adds the individuality.</summary>
        private static BotPersonality BaseFor(Archetype type) => type switch
        {
            Archetype.Rusher => new BotPersonality
            {
                Aggression = 0.85f, Protection = 0.25f, Greed = 0.3f, EvolveEagerness = 0.45f,
                RiskTolerance = 0.8f, ReviveEagerness = 0.35f, Randomness = 0.22f, PlanStickiness = 3,
                PreferredPlans = { BotPlan.RushKing, BotPlan.GroupPush },
                ChampionBias = { ["narkuss"] = 0.35f, ["sakor"] = 0.3f, ["joel"] = 0.2f },
            },
            Archetype.Turtle => new BotPersonality
            {
                Aggression = 0.2f, Protection = 0.9f, Greed = 0.45f, EvolveEagerness = 0.4f,
                RiskTolerance = 0.2f, ReviveEagerness = 0.7f, Randomness = 0.18f, PlanStickiness = 6,
                PreferredPlans = { BotPlan.ProtectKing, BotPlan.GroupPush },
                ChampionBias = { ["jeel"] = 0.35f, ["lyegaia"] = 0.3f, ["shark"] = 0.2f },
            },
            Archetype.Farmer => new BotPersonality
            {
                Aggression = 0.3f, Protection = 0.45f, Greed = 0.9f, EvolveEagerness = 0.55f,
                RiskTolerance = 0.35f, ReviveEagerness = 0.45f, Randomness = 0.25f, PlanStickiness = 5,
                PreferredPlans = { BotPlan.FarmEnergy, BotPlan.EvolveCarry },
                ChampionBias = { ["gobgg"] = 0.4f, ["shark"] = 0.3f, ["tioo"] = 0.25f },
            },
            Archetype.Scaler => new BotPersonality
            {
                Aggression = 0.45f, Protection = 0.5f, Greed = 0.65f, EvolveEagerness = 0.9f,
                RiskTolerance = 0.45f, ReviveEagerness = 0.4f, Randomness = 0.2f, PlanStickiness = 6,
                PreferredPlans = { BotPlan.EvolveCarry, BotPlan.FarmEnergy },
                ChampionBias = { ["narkuss"] = 0.4f, ["jiraya"] = 0.25f, ["sakor"] = 0.2f },
            },
            Archetype.Chaotic => new BotPersonality
            {
                Aggression = 0.55f, Protection = 0.35f, Greed = 0.5f, EvolveEagerness = 0.5f,
                RiskTolerance = 0.75f, ReviveEagerness = 0.5f, Randomness = 0.52f, PlanStickiness = 2,
                PreferredPlans = { BotPlan.RushKing, BotPlan.FarmEnergy, BotPlan.GroupPush, BotPlan.EvolveCarry },
            },
            Archetype.Balanced => new BotPersonality
            {
                Aggression = 0.5f, Protection = 0.5f, Greed = 0.5f, EvolveEagerness = 0.5f,
                RiskTolerance = 0.5f, ReviveEagerness = 0.5f, Randomness = 0.25f, PlanStickiness = 4,
                PreferredPlans = { BotPlan.GroupPush, BotPlan.EvolveCarry, BotPlan.RushKing },
            },
            Archetype.Sniper => new BotPersonality
            {
                Aggression = 0.6f, Protection = 0.55f, Greed = 0.4f, EvolveEagerness = 0.3f,
                RiskTolerance = 0.45f, ReviveEagerness = 0.45f, Randomness = 0.22f, PlanStickiness = 5,
                PreferredPlans = { BotPlan.GroupPush, BotPlan.ProtectKing },
                ChampionBias = { ["wakz"] = 0.5f, ["jiraya"] = 0.25f, ["joel"] = 0.15f },
            },
            Archetype.Swarm => new BotPersonality
            {
                Aggression = 0.55f, Protection = 0.6f, Greed = 0.55f, EvolveEagerness = 0.45f,
                RiskTolerance = 0.5f, ReviveEagerness = 0.8f, Randomness = 0.28f, PlanStickiness = 5,
                PreferredPlans = { BotPlan.GroupPush },
                ChampionBias = { ["kyria"] = 0.45f, ["lyegaia"] = 0.25f, ["shark"] = 0.15f },
            },
            _ => new BotPersonality(),
        };

        /// <summary>
        /// Nudges a few numeric traits ±0.15 off the archetype baseline using
        /// hash bytes of the slug, and jitters the sticky-plan length — the thing
        /// that makes Krazoul and Miskaa *behave* differently beyond a bare
        /// archetype label.
        /// </summary>
        private static void ApplyJitter(BotPersonality p, string slug)
        {
            // C keeps every jittered float trait within 0.05 to 0.98. A Turtle's Protection of 0.9
            // plus the largest nudge of +0.15 ends at 0.98, not 1.05.
            static float C(float v) => Math.Clamp(v, 0.05f, 0.98f);
            // The "jitter." prefix separates these hash bytes from any other hash of the bare
            // slug. The same slug gives the same bytes, so a bot's traits come out the same on
            // every build.
            var h = BotHashing.Md5(Encoding.UTF8.GetBytes("jitter." + slug));
            // J maps byte i to about -0.15 to +0.15. Byte 0 gives -0.15, byte 255 gives +0.15, and
            // byte 128 gives about +0.0006. The modulo only matters if the hash is shorter than
            // the index.
            float J(int i) => (h[i % h.Length] / 255f - 0.5f) * 0.3f; // ±0.15
            p.Aggression = C(p.Aggression + J(0));
            p.Protection = C(p.Protection + J(1));
            p.Greed = C(p.Greed + J(2));
            p.EvolveEagerness = C(p.EvolveEagerness + J(3));
            p.RiskTolerance = C(p.RiskTolerance + J(4));
            p.ReviveEagerness = C(p.ReviveEagerness + J(5));
            // Randomness gets 60% of the spread, about ±0.09. The Chaotic baseline of 0.52 stays
            // between roughly 0.43 and 0.61.
            p.Randomness = C(p.Randomness + J(6) * 0.6f);
            // h[7] % 3 is 0, 1 or 2, so stickiness moves by -1, 0 or +1 and is then clamped to
            // 2..8. A Chaotic baseline of 2 with -1 stays at 2, and a Turtle's 6 becomes 5, 6 or
            // 7.
            p.PlanStickiness = Math.Clamp(p.PlanStickiness + (h[7] % 3) - 1, 2, 8);
        }

        /// <summary>
        /// Runs once, through the Lazy below, and produces one profile per table entry in table
        /// order. PickOpponent's tie-breaking relies on that order.
        /// </summary>
        private static List<BotProfileDefinition> Build()
        {
            var list = new List<BotProfileDefinition>(Entries.Length);
            foreach (var e in Entries)
            {
                var slug = e.Username.ToLowerInvariant();
                // BaseFor builds a new personality object on each call. That is why ApplyJitter
                // can change it in place without touching other bots of the same archetype.
                var personality = BaseFor(e.Type);
                ApplyJitter(personality, slug);

                list.Add(new BotProfileDefinition
                {
                    Slug = slug,
                    UserId = BotProfileDefinition.DeriveUserId(slug),
                    Username = e.Username,
                    Archetype = e.Type.ToString(),
                    SeedElo = e.SeedElo,
                    Personality = personality,
                });
            }
            return list;
        }

        /// <summary>
        /// Lazy with the default constructor is thread-safe. Build runs once even when several
        /// threads read All at the same time, and every caller sees the same list.
        /// </summary>
        private static readonly Lazy<List<BotProfileDefinition>> _all = new(Build);
        /// <summary>
        /// ToDictionary throws on duplicate keys. Each username must therefore lead to a distinct
        /// user id, or the first IsBot or Get call fails. Names that differ only in case share a
        /// slug.
        /// </summary>
        private static readonly Lazy<Dictionary<string, BotProfileDefinition>> _byUserId = new(() =>
            _all.Value.ToDictionary(b => b.UserId, StringComparer.Ordinal));

        public static IReadOnlyList<BotProfileDefinition> All => _all.Value;

        /// <summary>
        /// A null or empty id returns false before the dictionary is built. The ordinal comparer
        /// makes the match case-sensitive, so an id in a different case is not a bot.
        /// </summary>
        public static bool IsBot(string userId) => !string.IsNullOrEmpty(userId) && _byUserId.Value.ContainsKey(userId);

        /// <summary>
        /// The null check comes first because TryGetValue throws on a null key. Null and unknown
        /// ids both come back as null.
        /// </summary>
        public static BotProfileDefinition? Get(string userId) =>
            userId != null && _byUserId.Value.TryGetValue(userId, out var b) ? b : null;

        /// <summary>
        /// Picks a random opponent among the <paramref name="candidatePoolSize"/>
        /// roster members whose SeedElo is nearest <paramref name="targetElo"/>
        /// (to add variety — matchmaking re-queueing shouldn't always find
        /// the exact same bot). Bots whose user id is in <paramref name="exclude"/>
        /// are skipped.
        /// </summary>
        public static BotProfileDefinition PickOpponent(
            int targetElo,
            Random rng,
            IReadOnlyCollection<string>? exclude = null,
            int candidatePoolSize = 8)
        {
            // Filters out excluded ids, then sorts by absolute rating distance. OrderBy is stable,
            // so ties keep table order. For a target of 1000 with the default pool of 8, the pool
            // is Carapaton (0), FlecheBleue and Grattouille (10), Malko (20), Tarkonis and Torvald
            // (30), then Vhalen and Nyxara (40). A pool size of zero or below still takes one bot.
            var pool = All.Where(b => exclude == null || !exclude.Contains(b.UserId))
                          .OrderBy(b => Math.Abs(b.SeedElo - targetElo))
                          .Take(Math.Max(1, candidatePoolSize))
                          .ToList();
            // When every bot is excluded, the pick falls back to the whole roster, so an excluded
            // bot can still be returned. The table is non-empty, so the pool is never empty here.
            if (pool.Count == 0) pool = All.ToList();
            // rng.Next(count) returns 0 to count-1, so each bot in the pool has an equal chance,
            // whatever its distance from the target.
            return pool[rng.Next(pool.Count)];
        }
    }
}
