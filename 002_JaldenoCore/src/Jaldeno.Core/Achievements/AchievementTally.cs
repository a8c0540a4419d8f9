using System.Collections.Generic;

namespace Jaldeno.Core.Achievements
{
    public sealed class AchievementTally
    {
        public const string GamePrefix = "g.";

        public Dictionary<string, long> Add { get; set; } = new Dictionary<string, long>();
        public Dictionary<string, long> Max { get; set; } = new Dictionary<string, long>();

        public void Inc(string stat, long by = 1)
        {
            // A zero increment returns before any key is written, so it never adds an entry that
            // would make IsEmpty false.
            if (by == 0) return;
            Add.TryGetValue(stat, out long cur);
            Add[stat] = cur + by;
        }

        public void Raise(string stat, long value)
        {
            // The first value for a stat is always stored, even zero or negative. After that only
            // a larger value replaces it.
            if (!Max.TryGetValue(stat, out long cur) || value > cur)
                Max[stat] = value;
        }

        // Discrete feat that cannot be a counter increment (e.g. "first Vathrak + Ibarak stack in one
        // palace"). Recorded as "ev.<id>" with the value 1.
        public void Flag(string achievementId) => Raise("ev." + achievementId, 1);

        /// <summary>
        /// Reads only Add, so stats recorded through Raise or Flag come back as 0 here.
        /// </summary>
        public long Get(string stat) => Add.TryGetValue(stat, out long v) ? v : 0;

        public bool IsEmpty => Add.Count == 0 && Max.Count == 0;
    }
}
