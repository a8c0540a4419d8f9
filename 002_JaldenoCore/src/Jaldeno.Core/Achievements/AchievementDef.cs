/*
 * Holds fixed achievement definitions. Each definition names a category, a champion and a stat,
 * and carries an array of levels that pair a threshold with a tier, stars and flags. LevelFor
 * turns a stat value into a level by counting the thresholds that the value reaches.
 */
namespace Jaldeno.Core.Achievements
{
    public sealed class AchievementDef
    {
        public string Id { get; }
        public string Category { get; }
        public string Champion { get; }
        public string Stat { get; }
        public bool Hidden { get; }
        public bool ClientReported { get; }
        public AchievementLevel[] Levels { get; }

        public AchievementDef(string id, string category, string champion, string stat,
            bool hidden, bool clientReported, AchievementLevel[] levels)
        {
            Id = id;
            Category = category;
            Champion = champion;
            Stat = stat;
            Hidden = hidden;
            ClientReported = clientReported;
            Levels = levels;
        }

        /// <summary>
        /// Counts every level whose threshold the value meets, without assuming the array is
        /// sorted. With thresholds 10, 50 and 100, a value of 60 gives 2. An empty array gives 0.
        /// </summary>
        public int LevelFor(long value)
        {
            int level = 0;
            foreach (AchievementLevel l in Levels)
                if (value >= l.Threshold)
                    level++;
            return level;
        }
    }

    public sealed class AchievementLevel
    {
        public string Api { get; }
        public long Threshold { get; }
        public string Tier { get; }
        public int Stars { get; }
        public int StarGroup { get; }
        public bool Steam { get; }

        public AchievementLevel(string api, long threshold, string tier, int stars, int starGroup, bool steam)
        {
            Api = api;
            Threshold = threshold;
            Tier = tier;
            Stars = stars;
            StarGroup = starGroup;
            Steam = steam;
        }
    }
}
