using System;

namespace Jaldeno.Core.Bots
{
    /// <summary>
    /// Configuration for <see cref="DuelBotAI"/>.
    /// </summary>
    public class DuelBotAIConfig
    {
        /// <summary>
        /// Members from here through DuelAwarePositioning have no initializer, so a new config
        /// holds null, false or 0 in them until set. ShouldStop stays null unless a caller assigns
        /// it.
        /// </summary>
        public Func<bool> ShouldStop { get; set; }

        public ReviveTileMode ReviveTiles { get; set; }

        /// <summary>
        /// Works with BlunderBand: only plans scoring within that band of each other (2500 by
        /// default) are subject to this chance.
        /// </summary>
        public float BlunderChance { get; set; }

        public float SkipPawnChance { get; set; }

        public bool BoomWalker { get; set; }

        public bool SummonBodyguard { get; set; }

        public float KingPressureValue { get; set; }

        public float ContestedOrbBonus { get; set; }

        public bool ImmobilizeByTarget { get; set; }

        public float KingGreedScale { get; set; }

        public float KingBackPenalty { get; set; }

        public float LateGameGreedFade { get; set; }

        public float KingDangerGreedCut { get; set; }

        public bool DuelAwarePositioning { get; set; }

        /// <summary>Soft time budget for expanding plans (ms).</summary>
        public int TimeLimitMs { get; set; } = 1400;

        /// <summary>Hard evaluation ceiling (plans expanded).</summary>
        public int MaxEvaluations { get; set; } = 20_000;

        /// <summary>Extra grace after the time budget (ms).</summary>
        public int StopGraceMs { get; set; } = 1_500;

        /// <summary>Beam width for per-pawn move candidates.</summary>
        public int MaxMovesPerPawn { get; set; } = 6;

        /// <summary>Beam width for hostile-pawn spell targets.</summary>
        public int MaxSpellTargets { get; set; } = 4;

        /// <summary>Pick the reachable tile that maximises effect arms.</summary>
        public bool SmartAiming { get; set; } = true;

        /// <summary>Plan-space softmax: plans within this score band blunder with BlunderChance.</summary>
        public float BlunderBand { get; set; } = 2500f;

        /// <summary>Fraction of the normal time budget spent in the SECOND
        /// (prediction) pass. 0 disables prediction entirely.</summary>
        public float PredictionBudgetRatio { get; set; } = 0.35f;

        /// <summary>Top lines examined in the prediction pass.</summary>
        public int PredictionLines { get; set; } = 3;

        /// <summary>When enabled, a stationary king without an on-coming hit is penalized in king-threat scoring. On by default.</summary>
        public bool BlindStationaryPenalty { get; set; } = true;

        /// <summary>Multiplier on the score of an evolve plan. 1 = default, 1.25 = more likely to evolve, 0.8 = less likely.</summary>
        public float EvolveValueMultiplier { get; set; } = 1f;

        public bool EvolvePlan { get; set; } = true;

        public bool DaggerHunter { get; set; } = true;

        /// <summary>
        /// The defaults are asymmetric: a winning exposure counts 220, more than three times the
        /// losing one at 70.
        /// </summary>
        public float KingExposureWin { get; set; } = 220f;

        public float KingExposureLose { get; set; } = 70f;

        public float PendingThreatValue { get; set; } = 150f;

        /// <summary>
        /// Defaults to ten times PendingThreatValue (1500 vs 150), the same as the default
        /// KillValue.
        /// </summary>
        public float PendingPinnedThreatValue { get; set; } = 1500f;

        public bool LethalKingEscapeCheck { get; set; } = true;

        /// <summary>
        /// Caps the bot's moves per turn to what a human could physically enter.
        /// </summary>
        public bool HumanEnterableTurns { get; set; } = true;

        public float KingFrontPenalty { get; set; } = 120f;

        public float KingRoomScale { get; set; } = 1f;

        /// <summary>Value of a completed kill (removing an enemy pawn).</summary>
        public float KillValue { get; set; } = 1500f;

        /// <summary>Penalty for the bot losing one of its own pawns.</summary>
        public float LossValue { get; set; } = 900f;

        public float EvolvePlanCarryBoost { get; set; } = 1f;

        public float TiooOffPlanEvolveScale { get; set; } = 1f;

        /// <summary>Value per orb actually collected on a move.</summary>
        public float OrbValue { get; set; } = 150f;

        /// <summary>Value per energy tile actually collected on a move.</summary>
        public float EnergyTileValue { get; set; } = 200f;

        /// <summary>Value of reviving a pawn.</summary>
        public float ReviveValue { get; set; } = 600f;

        public bool FairSampling { get; set; } = true;

        /// <summary>
        /// At 200, this bonus by default equals EnergyTileValue and is larger than OrbValue at 150.
        /// </summary>
        public float ActionActivityBonus { get; set; } = 200f;
    }
}
