/*
 * Finds, reads and deserializes the pawn export JSON, then turns it into PawnTemplate objects with
 * their Spell lists. Load tries a fixed list of relative paths and passes the first one that
 * exists to LoadFromPath. LoadFromPath keeps one process-wide cached result keyed by the exact
 * path string, while LoadFromJson parses a string without touching that cache. GetAllTemplates
 * copies each PawnJsonData and its SpellJsonData entries field by field into new model objects,
 * and GetKingTemplate and GetChampionTemplates filter its output. ClearCache empties the cache so
 * the next LoadFromPath reads the file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Data
{
    /// <summary>
    /// Loads pawn data from JSON file exported by the Dashboard.
    /// </summary>
    public static class PawnDataLoader
    {
        /// <summary>
        /// Last deserialized result, shared by every caller in the process; it is reused only when
        /// _cachedPath holds the same path string.
        /// </summary>
        private static PawnExportData _cachedData;
        /// <summary>
        /// Compared by exact string equality, so "pawns.json" and "./pawns.json" count as different
        /// entries even when they name the same file.
        /// </summary>
        private static string _cachedPath;

        /// <summary>
        /// Load pawn data from JSON file. Caches after first load.
        /// </summary>
        public static PawnExportData Load()
        {
            // Try multiple candidate paths
            var candidatePaths = new[]
            {
                "Shared/Data/pawns.json",           // From workspace root
                "Data/pawns.json",                   // From Shared/ directory
                "../Shared/Data/pawns.json",          // From Jaldeno/ subdirectory
                "pawns.json"                          // Same directory
            };

            // Paths are tried in array order and resolved against the current working directory,
            // so the first match wins: if both "Shared/Data/pawns.json" and "pawns.json" exist,
            // the former is loaded.
            foreach (var path in candidatePaths)
            {
                if (File.Exists(path))
                {
                    // Routing through LoadFromPath lets a repeated Load that finds the same path
                    // return the cached object without reading the file again.
                    return LoadFromPath(path);
                }
            }

            // Reached only when none of the four candidates exists; the message lists every path
            // that was tried.
            throw new FileNotFoundException(
                $"pawns.json not found. Searched in: {string.Join(", ", candidatePaths)}");
        }

        /// <summary>
        /// Load from a specific file path.
        /// </summary>
        public static PawnExportData LoadFromPath(string path)
        {
            // Single-entry cache: a different path replaces the entry rather than adding a second
            // one, and a cached null never counts as a hit.
            if (_cachedData != null && _cachedPath == path)
                return _cachedData;

            // A read error propagates as an exception before either cache field is touched, so the
            // previous cached pair stays intact.
            var json = File.ReadAllText(path);
            // Case-insensitive matching lets keys such as "pawns" or "isKing" bind to the
            // PascalCase properties; keys missing from the JSON keep the defaults set in
            // PawnJsonData and SpellJsonData.
            _cachedData = JsonSerializer.Deserialize<PawnExportData>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            // The path is recorded only after deserialization returns, so a parse that throws
            // leaves the earlier data and path together unchanged.
            _cachedPath = path;
            return _cachedData;
        }

        /// <summary>
        /// Load from a JSON string directly.
        /// </summary>
        public static PawnExportData LoadFromJson(string json)
        {
            // Uses the same options as LoadFromPath, but the result is not stored, so a cached
            // file load is left as it was.
            return JsonSerializer.Deserialize<PawnExportData>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }

        /// <summary>
        /// Convert JSON data to PawnTemplate list.
        /// </summary>
        public static List<PawnTemplate> GetAllTemplates(PawnExportData data)
        {
            // Fresh objects are built on every call, so callers can edit the returned templates
            // and spell lists without changing the export data or later results.
            var templates = new List<PawnTemplate>();
            // Expects data, data.Pawns and each pawn's Spells to be non-null; an empty Pawns list
            // yields an empty result, and templates keep the JSON order.
            foreach (var jp in data.Pawns)
            {
                // PawnClass in the JSON model maps to Class here; the other pawn fields keep their
                // names.
                var template = new PawnTemplate
                {
                    Id = jp.Id,
                    Name = jp.Name,
                    Class = jp.PawnClass,
                    IsKing = jp.IsKing,
                    Mobility = jp.Mobility,
                    DuelScore = jp.DuelScore,
                    RespawnCost = jp.RespawnCost,
                    EvolutionCostSilver = jp.EvolutionCostSilver,
                    EvolutionCostGold = jp.EvolutionCostGold,
                    EnergyDropOverride = jp.EnergyDropOverride,
                    ShieldPerTurn = jp.ShieldPerTurn,
                    CanResurrect = jp.CanResurrect,
                    IsAllyTargetable = jp.IsAllyTargetable,
                    Spells = new List<Spell>()
                };

                foreach (var js in jp.Spells)
                {
                    // Each Has* flag decides whether its paired effect type is copied or replaced
                    // by null: with HasAppliedEffect false, AppliedEffect is null even if
                    // AppliedEffectType holds a value. The same rule covers GrantsPassiveEffect,
                    // GrantsPassiveEffect2, RequiresEffect, RemovesEffectOnSelf, AppliedEffect2,
                    // AppliedEffect3 and CountdownEffectType, while their Value and Duration
                    // fields are copied unconditionally. SpellDuelPhase and ImpactSpellDuelPhase
                    // become DuelPhase and ImpactDuelPhase.
                    template.Spells.Add(new Spell
                    {
                        Id = js.Id,
                        Name = js.Name,
                        Description = js.Description,
                        Type = js.Type,
                        RequiredLevel = js.RequiredLevel,
                        Range = js.Range,
                        MinRange = js.MinRange,
                        AreaWidth = js.AreaWidth,
                        AreaHeight = js.AreaHeight,
                        Shape = js.Shape,
                        Duration = js.Duration,
                        Delay = js.Delay,
                        IsPassive = js.IsPassive,
                        IsTrap = js.IsTrap,
                        ResolutionOrder = js.ResolutionOrder,
                        ImpactResolutionOrder = js.ImpactResolutionOrder,
                        FaceTarget = js.FaceTarget,
                        CanTargetNonWalkable = js.CanTargetNonWalkable,
                        SelfTarget = js.SelfTarget,
                        MobilityModifier = js.MobilityModifier,
                        EnergyStealPerEnemy = js.EnergyStealPerEnemy,
                        DuelBonusOnEnergySteal = js.DuelBonusOnEnergySteal,
                        HideTargetOnCast = js.HideTargetOnCast,
                        CasterMovesToTarget = js.CasterMovesToTarget,
                        ExcludeCenterFromAoE = js.ExcludeCenterFromAoE,
                        DisplacementMode = js.DisplacementMode,
                        AppliedEffect = js.HasAppliedEffect ? js.AppliedEffectType : null,
                        AppliedEffectValue = js.AppliedEffectValue,
                        AppliedEffectDuration = js.AppliedEffectDuration,
                        EffectOnSelf = js.EffectOnSelf,
                        ApplyEffectOnKill = js.ApplyEffectOnKill,
                        NoDamage = js.NoDamage,
                        GrantsPassiveEffect = js.HasGrantsPassiveEffect ? js.GrantsPassiveEffectType : null,
                        GrantsPassiveEffectValue = js.GrantsPassiveEffectValue,
                        GrantsPassiveEffect2 = js.HasGrantsPassiveEffect2 ? js.GrantsPassiveEffect2Type : null,
                        GrantsPassiveEffect2Value = js.GrantsPassiveEffect2Value,
                        DamageTargetOnly = js.DamageTargetOnly,
                        AdjacentDuel = js.AdjacentDuel,
                        EvolvesOnCast = js.EvolvesOnCast,
                        RequiresEffect = js.HasRequiresEffect ? js.RequiresEffectType : null,
                        RemovesEffectOnSelf = js.HasRemovesEffectOnSelf ? js.RemovesEffectOnSelfType : null,
                        DoublesDuelScore = js.DoublesDuelScore,
                        DoublesMobility = js.DoublesMobility,
                        GoldRange = js.GoldRange,
                        GoldMinRange = js.GoldMinRange,
                        GoldAreaHeight = js.GoldAreaHeight,
                        UpgradedBySpellId = js.UpgradedBySpellId,
                        DuelPhase = js.SpellDuelPhase,
                        ImpactDuelPhase = js.ImpactSpellDuelPhase,
                        AppliedEffect2 = js.HasAppliedEffect2 ? js.AppliedEffect2Type : null,
                        AppliedEffect2Value = js.AppliedEffect2Value,
                        AppliedEffect2Duration = js.AppliedEffect2Duration,
                        AppliedEffect3 = js.HasAppliedEffect3 ? js.AppliedEffect3Type : null,
                        AppliedEffect3Value = js.AppliedEffect3Value,
                        AppliedEffect3Duration = js.AppliedEffect3Duration,
                        HitsAllies = js.HitsAllies,
                        ResolvesAtCasterPosition = js.ResolvesAtCasterPosition,
                        KillsCasterOnImpact = js.KillsCasterOnImpact,
                        AppliesEffectPreMovement = js.AppliesEffectPreMovement,
                        KillsCasterEndOfTurn = js.KillsCasterEndOfTurn,
                        DestroysEnergyTiles = js.DestroysEnergyTiles,
                        CountdownEffectType = js.HasCountdownEffectType ? js.CountdownEffectType : null,
                        SummonPawnId = js.SummonPawnId,
                        SummonPawnName = js.SummonPawnName,
                        SummonDuelScore = js.SummonDuelScore,
                        SummonEnergyDrop = js.SummonEnergyDrop,
                        SummonAuraType = js.SummonAuraType,
                        IsSummonCharge = js.IsSummonCharge,
                        SummonChargeMobility = js.SummonChargeMobility,
                        EnergyCost = js.EnergyCost,
                        AllyTargetOnly = js.AllyTargetOnly,
                        GrowsAuraEachTurn = js.GrowsAuraEachTurn,
                        LeavesShadowOnMove = js.LeavesShadowOnMove,
                        LeavesBombMark = js.LeavesBombMark,
                        ReactivatesBombMarks = js.ReactivatesBombMarks,
                        MovesToBombMarks = js.MovesToBombMarks,
                        RequiredKills = js.RequiredKills,
                        HitsFirstEnemyOnly = js.HitsFirstEnemyOnly,
                        HitsEnemyStartPositions = js.HitsEnemyStartPositions,
                        GrantsExtraSummon = js.GrantsExtraSummon,
                        CleansesControlEffects = js.CleansesControlEffects,
                        GrantsAllyShield = js.GrantsAllyShield
                    });
                }
                templates.Add(template);
            }
            return templates;
        }

        /// <summary>
        /// Get the King pawn template from data.
        /// </summary>
        public static PawnTemplate GetKingTemplate(PawnExportData data)
        {
            // Rebuilds every template just to pick one; Find returns the first template with
            // IsKing set, in JSON order, or null when none is a King.
            return GetAllTemplates(data).Find(t => t.IsKing);
        }

        /// <summary>
        /// Get all Champion (non-King) pawn templates from data.
        /// </summary>
        public static List<PawnTemplate> GetChampionTemplates(PawnExportData data)
        {
            // Also rebuilds the full list; every template without IsKing is returned in JSON
            // order, so an export holding only a King gives an empty list.
            return GetAllTemplates(data).FindAll(t => !t.IsKing);
        }

        /// <summary>
        /// Clear cached data (useful for testing or hot-reload).
        /// </summary>
        public static void ClearCache()
        {
            // Both fields are reset together, so the next LoadFromPath for any path reads and
            // parses the file again.
            _cachedData = null;
            _cachedPath = null;
        }
    }
}
