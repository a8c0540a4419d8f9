using System;
using System.Collections.Generic;
using System.Linq;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Bots
{
    /// <summary>
    /// Decision signals captured from the bot's action search, passed to
    /// <see cref="BotTurnPacing.Build"/> so the "thinks before a critical turn"
    /// magnitude is driven by real decision complexity rather than a personality trait.
    /// </summary>
    public readonly struct BotDecisionSignals
    {
        /// <summary>True when the short lethal-search found a kill for this bot.</summary>
        public bool WasLethal { get; }

        /// <summary>Evaluator calls the search spent for this turn.</summary>
        public int EvaluationCount { get; }

        /// <summary>Score gap between the best and runner-up sequence (saturates when only one was found).</summary>
        public float ScoreMargin { get; }

        public BotDecisionSignals(bool wasLethal, int evaluationCount, float scoreMargin)
        {
            WasLethal = wasLethal;
            EvaluationCount = evaluationCount;
            ScoreMargin = scoreMargin;
        }

        /// <summary>
        /// EvaluationCount 0 fails the obvious test in Build, so None alone never makes a turn
        /// obvious. It always takes the slower, deliberation-scaled path.
        /// </summary>
        public static BotDecisionSignals None => new BotDecisionSignals(false, 0, 0f);
    }

    /// <summary>One reveal moment: show the first <see cref="ChampionsRevealed"/> planned actions after <see cref="DelayMs"/>.</summary>
    public readonly struct BotRevealStep
    {
        public int DelayMs { get; }
        public int ChampionsRevealed { get; }

        public BotRevealStep(int delayMs, int championsRevealed)
        {
            DelayMs = delayMs;
            ChampionsRevealed = championsRevealed;
        }
    }

    /// <summary>
    /// Each DelayMs counts from the previous reveal, and the first counts from the turn start. That
    /// is why TotalMs is a plain sum.
    /// </summary>
    public sealed class BotTurnSchedule
    {
        public List<BotRevealStep> Steps { get; set; } = new List<BotRevealStep>();
        public int ReadyDelayMs { get; set; }
        public int TotalMs => Steps.Sum(s => s.DelayMs) + ReadyDelayMs;
    }

    public static class BotTurnPacing
    {
        /// <summary>Hard upper bound on the whole bot turn (hide_actions -> ready), even on obvious plays.</summary>
        public const int MaxTotalMs = 30_000;

        /// <summary>Safety margin below the server's turn deadline.</summary>
        private const int DeadlineMarginMs = 8_000;

        private const int MinTotalMs = 2_000;

        /// <summary>
        /// Deliberation example: the Rusher baseline (RiskTolerance 0.8, Protection 0.25) gives
        /// 0.45 + 0.11 + 0.075 = 0.635. The Turtle baseline (0.2, 0.9) gives 1.16.
        /// </summary>
        public static BotTurnSchedule Build(PlayerActions actions, BotPersonality personality, BotDecisionSignals signals, int turnDurationSeconds, Random rng)
        {
            // Per-bot deliberation derived from personality: cautious, protective bots think longer.
            float deliberation = Math.Clamp(0.45f + 0.55f * (1f - personality.RiskTolerance) + 0.30f * personality.Protection, 0.4f, 1.35f);

            // Any one signal is enough. A count of 0, as in BotDecisionSignals.None, does not
            // qualify.
            bool obvious = signals.WasLethal
                || (signals.EvaluationCount > 0 && signals.EvaluationCount < 120)
                || signals.ScoreMargin > 2500f;

            int GapMs() => obvious
                ? Rand(rng, 600, 1600)
                : (int)(Rand(rng, 1200, 3400) * deliberation);

            int thinkStartMs = obvious ? Rand(rng, 1200, 3200) : (int)(Rand(rng, 3500, 8000) * deliberation);

            var counts = CumulativeChampionCounts(actions);
            var steps = new List<BotRevealStep>();
            // counts[i] is cumulative, so step i reveals i + 1 champions. Only the first step
            // waits thinkStartMs.
            for (int i = 0; i < counts.Count; i++)
                steps.Add(new BotRevealStep(i == 0 ? thinkStartMs : GapMs(), counts[i]));

            // A plan with no resolving actions still takes a beat to "decide" before ready.
            if (steps.Count == 0) steps.Add(new BotRevealStep(thinkStartMs, 0));

            // idx starts at 1, so the first reveal is never lengthened. With Randomness 0.22 the
            // chance is 0.20 + 0.077 = 27.7%.
            if (!obvious && steps.Count > 1 && rng.NextDouble() < 0.20 + 0.35 * personality.Randomness)
            {
                int idx = 1 + rng.Next(steps.Count - 1);
                var step = steps[idx];
                // Occasionally hesitate longer before one of the later reveals.
                steps[idx] = new BotRevealStep(step.DelayMs + Rand(rng, 1800, 4500), step.ChampionsRevealed);
            }

            int readyDelayMs = obvious ? Rand(rng, 250, 900) : Rand(rng, 500, 2000);
            var schedule = new BotTurnSchedule { Steps = steps, ReadyDelayMs = readyDelayMs };

            // Scale the cap by the round's turn length, keeping a margin below the deadline,
            // so longer turns allow longer bot thinking. MaxTotalMs stays the hard ceiling.
            int cap = Math.Min(MaxTotalMs, Math.Max(MinTotalMs, turnDurationSeconds * 1000 - DeadlineMarginMs));
            // Cap examples: a 30 s turn gives 22,000 ms, and a 60 s turn hits the 30,000 ceiling.
            // A 5 s turn would give -3,000 and is raised to MinTotalMs, 2,000.
            if (schedule.TotalMs > cap)
                return Compress(schedule, cap);
            return schedule;
        }

        private static BotTurnSchedule Compress(BotTurnSchedule schedule, int capMs)
        {
            // Math.Max guards against division by zero. Truncating to int leaves the total
            // slightly under capMs, but the 150 ms floor per delay can keep it above capMs when
            // there are many steps.
            float factor = capMs / (float)Math.Max(1, schedule.TotalMs);
            return new BotTurnSchedule
            {
                Steps = schedule.Steps.Select(s => new BotRevealStep(Math.Max(150, (int)(s.DelayMs * factor)), s.ChampionsRevealed)).ToList(),
                ReadyDelayMs = Math.Max(150, (int)(schedule.ReadyDelayMs * factor)),
            };
        }

        /// <summary>
        /// "One reveal per champion as you'd play, not per parameter": a champion's
        /// hide_move + hide_offensive_spell + hide_buffing_spell + (hide_evolve) are
        /// revealed together at the step where that champion first appears in the plan.
        /// </summary>
        private static List<int> CumulativeChampionCounts(PlayerActions actions)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var counts = new List<int>();
            foreach (var a in actions.Actions)
            {
                // An Evolve is counted under its target pawn when one is given. Actions with no id
                // at all get no reveal step.
                var championId = a.Type == ActionType.Evolve && !string.IsNullOrEmpty(a.TargetPawnId) ? a.TargetPawnId : a.PawnId;
                if (string.IsNullOrEmpty(championId)) continue;
                if (seen.Add(championId))
                    counts.Add(seen.Count);
            }
            return counts;
        }

        /// <summary>
        /// Random.Next excludes its upper bound, so the +1 makes maxMs reachable.
        /// </summary>
        private static int Rand(Random rng, int minMs, int maxMs) => rng.Next(minMs, maxMs + 1);
    }
}
