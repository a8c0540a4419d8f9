using System.Collections.Generic;

namespace Jaldeno.Core.Achievements
{
    /// <summary>
    /// The achievements of the game and the champions they are kept for.
    /// Feats are recorded by <see cref="AchievementTally.Flag"/> as "ev.&lt;id&gt;" (one level, threshold 1);
    /// the other achievements read a counter of the tally and have three levels.
    /// </summary>
    public sealed class AchievementCatalog
    {
        public static readonly AchievementCatalog Game = new AchievementCatalog(
            new[] { "narkuss", "jeel", "sakor", "tioo", "wakz", "shark", "kyria", "gobgg", "jiraya", "joel", "lyegaia", "huz" });

        public IReadOnlyList<string> Champions { get; }
        public IReadOnlyList<AchievementDef> All { get; }

        private AchievementCatalog(string[] champions)
        {
            Champions = champions;
            var all = new List<AchievementDef>();

            foreach (string champion in champions)
                all.Add(Counter("KILLS_" + champion.ToUpperInvariant(), "kills", champion, "kills." + champion, 10, 50, 200));

            all.Add(Counter("KING_DUEL_KILLS", "general", null, "king_duel_kills", 1, 10, 50));
            all.Add(Counter("DUELS_WON", "general", null, "duels_won", 10, 100, 500));
            all.Add(Counter("REVIVES", "general", null, "revives", 5, 25, 100));
            all.Add(Counter("EVOLVES", "general", null, "evolves", 10, 50, 200));
            all.Add(Counter("GOLD_EVOLVES", "general", null, "gold_evolves", 5, 25, 100));
            all.Add(Counter("ORBS", "general", null, "orbs", 100, 1000, 5000));
            all.Add(Counter("TIOO_STOLEN", "champion", "tioo", "tioo_stolen", 25, 100, 500));
            all.Add(Counter("SHARK_SAVES", "champion", "shark", "shark_saves", 5, 25, 100));
            all.Add(Counter("SHARK_SACRIFICE", "champion", "shark", "shark_sacrifice", 1, 5, 20));
            all.Add(Counter("LYE_SHIELDS", "champion", "lyegaia", "lye_shields", 5, 25, 100));
            all.Add(Counter("LYE_CLEANSED", "champion", "lyegaia", "lye_cleansed", 10, 50, 200));
            all.Add(Counter("LYE_ZOMBIE_KILLS", "champion", "lyegaia", "lye_zombie_kills", 3, 15, 50));
            all.Add(Counter("HUZ_BOMB_KINGS", "champion", "huz", "huz_bomb_kings", 1, 5, 20));
            all.Add(Counter("JIRAYA_HOOK_DUEL", "champion", "jiraya", "jiraya_hook_duel", 3, 15, 50));

            foreach (string id in new[]
            {
                "NARKUSS_DOUBLE", "NARKUSS_GODSLAYER", "NARKUSS_JETPACK", "NARKUSS_CARNAGE", "NARKUSS_BANANA_3",
                "JEEL_CRYSTAL_10", "JEEL_FREEZE_3", "JEEL_FREEZE_KING",
                "SAKOR_SLASH_2", "SAKOR_DUELS_2", "SAKOR_DUEL_10", "SAKOR_SLIME_2",
                "TIOO_DAGGER_5", "TIOO_SHADOW_DUEL", "TIOO_STEAL_3",
                "WAKZ_LASER_2", "WAKZ_ARROW_KING", "WAKZ_SOUND_3",
                "SHARK_SWAP_DUEL", "SHARK_HARVEST_20",
                "KYRIA_DOG_3", "KYRIA_CAT_3", "KYRIA_CHARGE_KING",
                "GOB_BOOM_3", "GOB_BOOM_5", "GOB_BOOM_KING", "GOB_SELF_3", "GOB_HARVEST_30", "GOB_ROCK_SAVE_2",
                "JIRAYA_HOOK_3", "JIRAYA_HOOK_KING",
                "JOEL_MARK_3", "JOEL_MARK_KING", "JOEL_BOND_DUEL",
                "LYE_CLEANSE_3", "LYE_RESURRECT",
                "HUZ_BOMB_3", "HUZ_CHAIN_3", "HUZ_BURROW_3", "HUZ_BURROW_10", "HUZ_MARKS_5",
                "SECRET_LAST_KING", "SECRET_FLAWLESS", "SECRET_GOB_DRAW", "SECRET_HOOK_CLASH",
            })
            {
                all.Add(Feat(id, ChampionOf(id)));
            }

            All = all;
        }

        private static AchievementDef Counter(string id, string category, string champion, string stat,
            long bronze, long silver, long gold) =>
            new AchievementDef(id, category, champion, stat, false, true, new[]
            {
                new AchievementLevel(id + "_1", bronze, "bronze", 1, 0, true),
                new AchievementLevel(id + "_2", silver, "silver", 2, 0, true),
                new AchievementLevel(id + "_3", gold, "gold", 3, 0, true),
            });

        private static AchievementDef Feat(string id, string champion)
        {
            bool secret = id.StartsWith("SECRET_");
            return new AchievementDef(id, secret ? "secret" : "champion", champion, "ev." + id, secret, true,
                new[] { new AchievementLevel(id, 1, "gold", 1, 0, true) });
        }

        // Feats are named after their champion ("GOB" and "LYE" short for gobgg and lyegaia).
        private static string ChampionOf(string id)
        {
            string head = id.Substring(0, id.IndexOf('_')).ToLowerInvariant();
            if (head == "gob") return "gobgg";
            if (head == "lye") return "lyegaia";
            return head == "secret" ? null : head;
        }
    }
}
