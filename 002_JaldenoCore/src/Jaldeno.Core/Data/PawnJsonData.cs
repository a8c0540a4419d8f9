/*
 * Property bags that System.Text.Json fills from the export file read by PawnDataLoader:
 * PawnExportData holds the PawnJsonData list, and each PawnJsonData holds its SpellJsonData
 * entries. Optional effects are stored as a Has* boolean beside a non-nullable effect type, and
 * PawnDataLoader.GetAllTemplates turns the type into null when the boolean is false. Property
 * initializers supply the value used when a key is absent from the JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Data
{
    /// <summary>
    /// JSON representation of the entire game data export from Dashboard.
    /// </summary>
    public class PawnExportData
    {
        /// <summary>
        /// Neither Version nor ExportedAt is copied into templates by GetAllTemplates; both are
        /// held as plain text.
        /// </summary>
        public string Version { get; set; }
        public string ExportedAt { get; set; }
        /// <summary>
        /// Defaults to an empty list, so an export without a pawns key yields no templates; an
        /// explicit null in the JSON replaces this default.
        /// </summary>
        public List<PawnJsonData> Pawns { get; set; } = new List<PawnJsonData>();
    }

    /// <summary>
    /// JSON representation of a pawn template with embedded spells.
    /// </summary>
    public class PawnJsonData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Named PawnClass here but copied to PawnTemplate.Class.
        /// </summary>
        public PawnClass PawnClass { get; set; }
        public bool IsKing { get; set; }
        public int Mobility { get; set; }
        public int DuelScore { get; set; }
        public int RespawnCost { get; set; }
        public int EvolutionCostSilver { get; set; }
        public int EvolutionCostGold { get; set; }
        /// <summary>
        /// Holds -1 when the key is absent and is passed unchanged to
        /// PawnTemplate.EnergyDropOverride.
        /// </summary>
        public int EnergyDropOverride { get; set; } = -1;
        public int ShieldPerTurn { get; set; }
        public bool CanResurrect { get; set; }
        /// <summary>
        /// Defaults to true, so a pawn is ally-targetable unless the export sets it to false.
        /// </summary>
        public bool IsAllyTargetable { get; set; } = true;
        /// <summary>
        /// Empty by default, so a pawn without a spells key gets a template with no spells.
        /// </summary>
        public List<SpellJsonData> Spells { get; set; } = new List<SpellJsonData>();
    }

    /// <summary>
    /// JSON representation of a spell definition.
    /// </summary>
    public class SpellJsonData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public SpellType Type { get; set; }
        public EvolutionLevel RequiredLevel { get; set; }
        public int Range { get; set; }
        public int MinRange { get; set; }
        /// <summary>
        /// Area width and height default to 1 rather than 0 when their keys are absent.
        /// </summary>
        public int AreaWidth { get; set; } = 1;
        public int AreaHeight { get; set; } = 1;
        public SpellShape Shape { get; set; }
        public int Duration { get; set; }
        public int Delay { get; set; }
        public bool IsPassive { get; set; }
        public bool IsTrap { get; set; }
        /// <summary>
        /// Both resolution orders default to 100 when their keys are absent.
        /// </summary>
        public int ResolutionOrder { get; set; } = 100;
        public int ImpactResolutionOrder { get; set; } = 100;
        public bool FaceTarget { get; set; }
        public bool CanTargetNonWalkable { get; set; }
        public bool SelfTarget { get; set; }
        public int MobilityModifier { get; set; }
        public int EnergyStealPerEnemy { get; set; }
        public bool DuelBonusOnEnergySteal { get; set; }
        public bool HideTargetOnCast { get; set; }
        public bool CasterMovesToTarget { get; set; }
        public bool ExcludeCenterFromAoE { get; set; }

        // DisplacementMode
        public DisplacementMode DisplacementMode { get; set; }

        // AppliedEffect (nullable)
        public bool HasAppliedEffect { get; set; }
        /// <summary>
        /// Read by the loader only when HasAppliedEffect is true; otherwise the spell's
        /// AppliedEffect is null whatever this holds, while AppliedEffectValue and
        /// AppliedEffectDuration are still copied.
        /// </summary>
        public StatusEffectType AppliedEffectType { get; set; }
        public int AppliedEffectValue { get; set; }
        public int AppliedEffectDuration { get; set; }
        public bool EffectOnSelf { get; set; }
        public bool ApplyEffectOnKill { get; set; }
        public bool NoDamage { get; set; }

        // GrantsPassiveEffect (nullable)
        public bool HasGrantsPassiveEffect { get; set; }
        /// <summary>
        /// Follows the same Has* rule and is used only when HasGrantsPassiveEffect is true.
        /// </summary>
        public StatusEffectType GrantsPassiveEffectType { get; set; }
        public int GrantsPassiveEffectValue { get; set; }

        // GrantsPassiveEffect2 (nullable)
        public bool HasGrantsPassiveEffect2 { get; set; }
        /// <summary>
        /// Used only when HasGrantsPassiveEffect2 is true; the value below is copied either way.
        /// </summary>
        public StatusEffectType GrantsPassiveEffect2Type { get; set; }
        public int GrantsPassiveEffect2Value { get; set; }

        public bool DamageTargetOnly { get; set; }
        public bool AdjacentDuel { get; set; }
        public bool EvolvesOnCast { get; set; }

        // RequiresEffect (nullable)
        public bool HasRequiresEffect { get; set; }
        /// <summary>
        /// Used only when HasRequiresEffect is true; it has no paired value.
        /// </summary>
        public StatusEffectType RequiresEffectType { get; set; }

        // RemovesEffectOnSelf (nullable)
        public bool HasRemovesEffectOnSelf { get; set; }
        /// <summary>
        /// Used only when HasRemovesEffectOnSelf is true.
        /// </summary>
        public StatusEffectType RemovesEffectOnSelfType { get; set; }

        public bool DoublesDuelScore { get; set; }
        public bool DoublesMobility { get; set; }
        public int GoldRange { get; set; }
        /// <summary>
        /// Holds -1 when absent, unlike GoldRange and GoldAreaHeight, which default to 0.
        /// </summary>
        public int GoldMinRange { get; set; } = -1;
        public int GoldAreaHeight { get; set; }
        public string UpgradedBySpellId { get; set; }
        /// <summary>
        /// Copied to Spell.DuelPhase, and ImpactSpellDuelPhase to Spell.ImpactDuelPhase.
        /// </summary>
        public SpellDuelPhase SpellDuelPhase { get; set; }
        public SpellDuelPhase ImpactSpellDuelPhase { get; set; }

        // AppliedEffect2 (nullable)
        public bool HasAppliedEffect2 { get; set; }
        /// <summary>
        /// Used only when HasAppliedEffect2 is true; its value and duration are copied regardless.
        /// </summary>
        public StatusEffectType AppliedEffect2Type { get; set; }
        public int AppliedEffect2Value { get; set; }
        public int AppliedEffect2Duration { get; set; }

        // AppliedEffect3 (nullable)
        public bool HasAppliedEffect3 { get; set; }
        /// <summary>
        /// Used only when HasAppliedEffect3 is true; its value and duration are copied regardless.
        /// </summary>
        public StatusEffectType AppliedEffect3Type { get; set; }
        public int AppliedEffect3Value { get; set; }
        public int AppliedEffect3Duration { get; set; }

        public bool HitsAllies { get; set; }
        public bool ResolvesAtCasterPosition { get; set; }
        public bool KillsCasterOnImpact { get; set; }
        public bool AppliesEffectPreMovement { get; set; }
        public bool KillsCasterEndOfTurn { get; set; }
        public bool DestroysEnergyTiles { get; set; }

        // CountdownEffectType (nullable)
        public bool HasCountdownEffectType { get; set; }
        /// <summary>
        /// Shares its name with Spell.CountdownEffectType, but the spell's copy becomes null when
        /// HasCountdownEffectType is false.
        /// </summary>
        public StatusEffectType CountdownEffectType { get; set; }

        // Summon
        public string SummonPawnId { get; set; }
        public string SummonPawnName { get; set; }
        public int SummonDuelScore { get; set; }
        /// <summary>
        /// Holds -1 when the key is absent.
        /// </summary>
        public int SummonEnergyDrop { get; set; } = -1;
        public SummonAuraType SummonAuraType { get; set; }
        public bool IsSummonCharge { get; set; }
        /// <summary>
        /// Holds 4 when the key is absent; the other summon numbers default to 0.
        /// </summary>
        public int SummonChargeMobility { get; set; } = 4;
        public int EnergyCost { get; set; }
        public bool AllyTargetOnly { get; set; }
        public bool GrowsAuraEachTurn { get; set; }
        public bool LeavesShadowOnMove { get; set; }
        public bool LeavesBombMark { get; set; }
        public bool ReactivatesBombMarks { get; set; }
        public bool MovesToBombMarks { get; set; }
        public int RequiredKills { get; set; }
        public bool HitsFirstEnemyOnly { get; set; }
        public bool HitsEnemyStartPositions { get; set; }
        public bool GrantsExtraSummon { get; set; }
        public bool CleansesControlEffects { get; set; }
        public bool GrantsAllyShield { get; set; }
    }
}
