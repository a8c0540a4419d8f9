/*
 * Keeps a running match summary across turns by building a throwaway one-turn report per call.
 * RecordTurn starts a MatchReportBuilder on the pre-move state and records the single TurnResult.
 * It then folds that report's champions, evolve events and moments into the tally's rows, counters
 * and lists. Kill deduplication and champion lookups therefore span one turn only. Calls must come
 * in turn order, because level-order counters, the momentum list and moment turn indices depend on
 * earlier calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic
{
    /// <summary>Accumulates the compact match summary while the match runs. Fed once per
    /// committed turn with the state before the move and its TurnResult.</summary>
    public class MatchSummaryTally
    {
        /// <summary>Keeps the persisted summary small.</summary>
        public const int MaxMoments = 80;

        /// <summary>
        /// Set by the first accepted call and then kept, so the momentum curve stays oriented
        /// toward the same player even if later states list players in another order.
        /// </summary>
        public string PlayerA { get; set; } = string.Empty;
        public List<float> Momentum { get; set; } = new List<float>();
        public Dictionary<string, MatchSummaryPawn> Pawns { get; set; } = new Dictionary<string, MatchSummaryPawn>();
        public List<MatchSummaryMoment> Moments { get; set; } = new List<MatchSummaryMoment>();
        /// <summary>
        /// Per player, how many tallied champions have reached level 2 (and, below, level 3) so
        /// far; used to hand out order numbers.
        /// </summary>
        public Dictionary<string, int> Lv2Count { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> Lv3Count { get; set; } = new Dictionary<string, int>();

        /// <summary>pre: the state before result was applied; its first player becomes playerA of
        /// the momentum curve.</summary>
        public static void RecordTurn(MatchSummaryTally tally, GameState pre, TurnResult result)
        {
            // Two-player states with a resulting state only.
            if (tally == null || pre == null || result?.NewState == null || pre.Players.Count != 2) return;
            string a = pre.Players[0].Id, b = pre.Players[1].Id;
            if (string.IsNullOrEmpty(tally.PlayerA)) tally.PlayerA = a;

            var builder = new MatchReportBuilder();
            builder.Start(pre);
            builder.Record(result);

            // Kills and deaths per champion; kings, shadows and summons are not tallied.
            foreach (var c in builder.Report.Champions)
            {
                if (c.IsKing || c.IsShadow || c.IsSummon) continue;
                // Rows are keyed by pawn id; template and player come from the first turn that
                // sees the pawn.
                if (!tally.Pawns.TryGetValue(c.PawnId, out var row))
                    tally.Pawns[c.PawnId] = row = new MatchSummaryPawn { Template = c.Template, PlayerId = c.PlayerId };
                row.Kills += c.Kills;
                row.Deaths += c.Deaths;
            }
            // Order in which each player's champions reached level 2 and level 3.
            if (result.Events != null)
                foreach (var ev in result.Events.OfType<EvolveEvent>())
                {
                    // Only pawns with a row get an order, so kings, shadows and summons never do.
                    // The zero check assigns only the first time. Example: a player's first Silver
                    // evolution gets 1, their second gets 2.
                    if (!tally.Pawns.TryGetValue(ev.PawnId, out var row)) continue;
                    if (ev.NewLevel == EvolutionLevel.Silver && row.Lv2Order == 0)
                    { tally.Lv2Count.TryGetValue(row.PlayerId, out int n); tally.Lv2Count[row.PlayerId] = row.Lv2Order = n + 1; }
                    else if (ev.NewLevel == EvolutionLevel.Gold && row.Lv3Order == 0)
                    { tally.Lv3Count.TryGetValue(row.PlayerId, out int n); tally.Lv3Count[row.PlayerId] = row.Lv3Order = n + 1; }
                }

            // Kills by a summon are credited to its owner's kyria.
            foreach (var m in builder.Report.Moments)
                if (m.Kind == MatchMomentKind.Kill && !string.IsNullOrEmpty(m.ActorId))
                {
                    var actor = builder.Report.FindChampion(m.ActorId);
                    if (actor != null && actor.IsSummon)
                    {
                        // The kill goes to the first kyria row owned by the summon's player; if
                        // there is none, the kill is not tallied. The summon itself has no row,
                        // since summons are skipped above.
                        var kyria = tally.Pawns.Values.FirstOrDefault(p => p.PlayerId == actor.PlayerId && p.Template == "kyria");
                        if (kyria != null) kyria.Kills++;
                    }
                }

            // ── momentum curve: starting value first, then one point per committed turn.
            var momentum = MomentumCalculator.Compute(builder.Report, tally.PlayerA, tally.PlayerA == a ? b : a);
            // The one-turn report has two snapshots, so Compute returns the pre-move and post-move
            // points. The first call also stores the starting value, and values are rounded to two
            // decimals.
            if (tally.Momentum.Count == 0 && momentum.Count > 0) tally.Momentum.Add(Round(momentum[0].Delta));
            if (momentum.Count > 1) tally.Momentum.Add(Round(momentum[momentum.Count - 1].Delta));

            // The index of this turn's momentum point. After the first call Count is 2, giving
            // turn 1; after the third call Count is 4, giving turn 3.
            int turnIndex = Math.Max(1, tally.Momentum.Count - 1);
            foreach (var m in builder.Report.Moments)
            {
                // Returning ends the method, which is safe here because moments are the last step.
                if (tally.Moments.Count >= MaxMoments)
                    return;
                if (m.Kind == MatchMomentKind.Summon || m.Kind == MatchMomentKind.Resummon) continue;
                var actor = string.IsNullOrEmpty(m.ActorId) ? null : builder.Report.FindChampion(m.ActorId);
                var target = string.IsNullOrEmpty(m.TargetId) ? null : builder.Report.FindChampion(m.TargetId);
                if (target != null && target.IsShadow) continue;   // shadows are not champions
                tally.Moments.Add(new MatchSummaryMoment
                {
                    Turn = turnIndex, Kind = m.Kind.ToString(),
                    Actor = actor == null ? m.ActorTemplate ?? string.Empty : actor.IsKing ? "king" : actor.Template,
                    ActorPlayerId = actor?.PlayerId ?? m.ActorPlayerId ?? string.Empty,
                    Target = target == null ? m.TargetTemplate ?? string.Empty : target.IsKing ? "king" : target.Template,
                    TargetPlayerId = target?.PlayerId ?? m.TargetPlayerId ?? string.Empty,
                    Level = m.Level,
                });
            }
        }

        private static float Round(float v) => (float)Math.Round(v, 2);
    }

    public class MatchSummaryPawn
    {
        public string Template { get; set; } = string.Empty;
        public string PlayerId { get; set; } = string.Empty;
        public int Kills { get; set; }
        public int Deaths { get; set; }
        public int Lv2Order { get; set; }   // order in which that level was reached, else 0
        public int Lv3Order { get; set; }
    }

    public class MatchSummaryMoment
    {
        public int Turn { get; set; }
        public string Kind { get; set; } = string.Empty;
        public string Actor { get; set; } = string.Empty;
        public string ActorPlayerId { get; set; } = string.Empty;
        public string Target { get; set; } = string.Empty;
        public string TargetPlayerId { get; set; } = string.Empty;
        public int Level { get; set; }
    }
}
