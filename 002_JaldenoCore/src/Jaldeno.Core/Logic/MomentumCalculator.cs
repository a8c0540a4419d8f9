/*
 * Turns a report's snapshots into a momentum curve. Compute walks the snapshots in order and
 * scores each side with Side, then clamps their difference. Side sums, over the side's living
 * pawns other than kings and shadows, power times a proximity factor toward the enemy king plus a
 * flat material term, and then adds weighted energy. Power scores unlocked active spells by type,
 * plus duel score and a win-all-duels bonus; summons use a flat power instead. Passing null
 * weights uses the shared Default instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic
{
    /// <summary>Weights of the momentum evaluation.</summary>
    public class MomentumWeights
    {
        /// <summary>
        /// Fields are public and mutable, so changing Default changes every Compute call that
        /// passes no weights.
        /// </summary>
        public static readonly MomentumWeights Default = new MomentumWeights();

        public float DamageSpell = 1.0f;
        public float AreaPerTile = 0.15f;   // per tile beyond the first
        public float AreaCap = 0.90f;
        public float RangePerTile = 0.05f;
        public float RangeCap = 0.50f;
        public float Displacement = 0.4f;
        public float Control = 0.5f;
        public float Support = 0.2f;
        public float DuelScore = 0.15f;     // per point, clamped at 0
        public float WinAllDuels = 2.5f;
        public float Material = 0.3f;      // flat term of value(unit) — why losing a champion hurts
        public float Energy = 0.03f;

        /// <summary>
        /// Multiplies proximity when the pawn is closer to the enemy king than to its own living
        /// king.
        /// </summary>
        public float EnemyHalf = 1.25f;

        public float Summon = 0.35f;        // flat power of a summon

        // Indexed by the turns needed to reach the enemy king; beyond the table, a small
        // constant so a far unit keeps nonzero weight.
        public float[] Proximity = { 1.0f, 1.0f, 0.6f, 0.35f, 0.18f };
        public float FarProximity = 0.06f;

        /// <summary>
        /// Bounds Delta to the range -10 to 10.
        /// </summary>
        public float Clamp = 10f;
    }

    public class MomentumContribution
    {
        public string PawnId;
        public string Template;
        public int Level;
        public bool IsSummon;
        public float Power;
        public float Value;
        public int DistanceToKing = -1;   // -1: no enemy king alive
    }

    public class MomentumTurn
    {
        public int Turn;
        /// <summary>Graph convention: positive favors playerA; negative favors playerB.</summary>
        public float Delta;
        public float ScoreA;
        public float ScoreB;
        public List<MomentumContribution> ContributionsA = new List<MomentumContribution>();
        public List<MomentumContribution> ContributionsB = new List<MomentumContribution>();
    }

    /// <summary>Pure fold over the report: turn 0 is the initial state; turn n the state after move n.
    /// Dead pawns, kings and shadows never count. Proximity collapses once the enemy king dies
    /// and the material term survives.</summary>
    public static class MomentumCalculator
    {
        public static List<MomentumTurn> Compute(MatchReport report, string playerA, string playerB, MomentumWeights w = null)
        {
            w = w ?? MomentumWeights.Default;
            var result = new List<MomentumTurn>(report.Snapshots.Count);
            foreach (var snap in report.Snapshots)
            {
                var turn = new MomentumTurn { Turn = snap.Turn };
                turn.ScoreA = Side(snap, playerA, playerB, w, turn.ContributionsA);
                turn.ScoreB = Side(snap, playerB, playerA, w, turn.ContributionsB);
                // Example: ScoreA 14.2 and ScoreB 2.0 give 12.2, which is clamped to 10.
                turn.Delta = Math.Max(-w.Clamp, Math.Min(w.Clamp, turn.ScoreA - turn.ScoreB));
                result.Add(turn);
            }
            return result;
        }

        private static float Side(MatchTurnSnapshot snap, string me, string enemy, MomentumWeights w, List<MomentumContribution> contributions)
        {
            MatchReportPawn enemyKing = null, myKing = null;
            foreach (var p in snap.Pawns)
                if (p.IsKing && p.IsAlive) { if (p.PlayerId == enemy) enemyKing = p; else if (p.PlayerId == me) myKing = p; }

            float sum = 0;
            foreach (var p in snap.Pawns)
            {
                if (p.PlayerId != me || !p.IsAlive || p.IsKing || p.IsShadow) continue;
                float power = p.IsSummon ? w.Summon : Power(p, w);
                float proximity = 0;
                int dist = -1;
                if (enemyKing != null)
                {
                    dist = Manhattan(p, enemyKing);
                    int speed = Math.Max(1, p.Mobility + 1);   // steps one turn's move can take
                    // Ceiling division. Example: distance 7 and mobility 2 give speed 3 and 3
                    // turns away, so proximity 0.35, or 0.4375 when nearer the enemy king.
                    // Negative mobility still gives speed 1.
                    int turnsAway = dist == 0 ? 0 : (dist + speed - 1) / speed;
                    proximity = turnsAway >= 0 && turnsAway < w.Proximity.Length ? w.Proximity[turnsAway] : w.FarProximity;
                    if (myKing != null && dist < Manhattan(p, myKing)) proximity *= w.EnemyHalf;
                }
                // Without a living enemy king, each counted pawn is worth only Material, 0.3.
                float value = power * proximity + w.Material;
                sum += value;
                contributions.Add(new MomentumContribution
                {
                    PawnId = p.Id, Template = p.Template, Level = p.Level, IsSummon = p.IsSummon,
                    Power = power, DistanceToKing = dist, Value = value,
                });
            }
            // Example: 20 energy adds 0.6.
            if (snap.Energy.TryGetValue(me, out int energy)) sum += w.Energy * energy;

            // Sorting by value, highest first, affects only the contribution list, not the sum.
            contributions.Sort((a, b) => b.Value.CompareTo(a.Value));
            return sum;
        }

        public static float Power(MatchReportPawn p, MomentumWeights w)
        {
            float s = 0;
            foreach (var spell in p.Spells)
            {
                if (!spell.Unlocked || spell.IsPassive) continue;
                if (spell.Type == SpellType.Damage && !spell.NoDamage)
                {
                    s += w.DamageSpell;
                    // Example: a Single 3x3 damage spell with range 4 scores 1.0, plus min(0.9,
                    // 0.15×8)=0.9, plus min(0.5, 0.05×4)=0.2, for 2.1. Area counts at most 25
                    // tiles and range at most 10.
                    int inflicted = spell.Shape == SpellShape.Single || spell.Shape == SpellShape.Ring
                        ? spell.AreaWidth * spell.AreaHeight
                        : Math.Max(spell.AreaWidth, spell.AreaHeight);   // Line/Cross reach: no closed form.
                    s += Math.Min(w.AreaCap, w.AreaPerTile * Math.Max(0, Math.Min(inflicted, 25) - 1));
                    s += Math.Min(w.RangeCap, w.RangePerTile * Math.Min(spell.Range, 10));
                }
                else if (spell.Type == SpellType.Displacement || spell.Type == SpellType.Swap || spell.CasterMovesToTarget)
                    s += w.Displacement;
                else if (spell.Type == SpellType.Control) s += w.Control;
                else if (spell.Type == SpellType.Support || spell.Type == SpellType.Summon) s += w.Support;
            }
            // A negative duel score adds nothing; a score of 4 adds 0.6.
            s += w.DuelScore * Math.Max(0, p.DuelScore);
            if (p.WinsAllDuels) s += w.WinAllDuels;
            return s;
        }

        private static int Manhattan(MatchReportPawn a, MatchReportPawn b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);
    }
}
