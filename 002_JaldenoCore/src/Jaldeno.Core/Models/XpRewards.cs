namespace Jaldeno.Core.Models
{
    /// <summary>
    /// Single source of truth for XP computation. Used by the backend ingestion
    /// endpoints to add XP to the player record, and by the client to show
    /// per-match deltas and projections.
    /// </summary>
    public static class XpRewards
    {
        /// <summary>
        /// Match XP:
        ///   +2 per turn for turns 1..5
        ///   +1 per turn for turns 6..15
        ///   +0 per turn from turn 16 onward
        /// Plus a flat winner bonus. Capped at tour 15 → max 20 + winner bonus.
        /// </summary>
        public static int ComputeMatchXp(int turnsPlayed, bool isWinner)
        {
            // A negative count is clamped to 0, so the result is then only the win bonus, if any.
            if (turnsPlayed < 0) turnsPlayed = 0;
            int earlyTurns = Math.Min(turnsPlayed, 5);
            int midTurns = Math.Max(0, Math.Min(turnsPlayed, 15) - 5);
            // For example, 8 turns gives 5×2 + 3 = 13. 20 turns stops at turn 15 for 10 + 10 = 20,
            // and a winner gets 5 more.
            int xp = earlyTurns * 2 + midTurns;
            if (isWinner) xp += MatchWinBonus;
            return xp;
        }

        public const int MatchWinBonus = 5;

        /// <summary>
        /// Sprint XP: 1 XP per 5 puzzles solved, cumulative floor.
        /// 5 → 1, 10 → 2. Partial sprints (during 6..9) compute from the
        /// puzzle counter the player is currently on.
        /// </summary>
        public static int ComputeSprintXp(int puzzlesSolved)
        {
            if (puzzlesSolved <= 0) return 0;
            // Integer division floors, so 9 gives 1 and 14 gives 2.
            return puzzlesSolved / 5;
        }
    }
}
