namespace Jaldeno.Core.Models;

/// <summary>
/// Catalog definition of a spell, read by the engine. Several fields use sentinels instead of
/// nullables: GoldRange and GoldAreaHeight mean "no override" at 0, GoldMinRange at -1, and
/// SummonEnergyDrop defaults to -1. ResolutionOrder and ImpactResolutionOrder default to 100, so a
/// spell needs a value only when it must run before or after unmarked spells. AuraResolutionOrder
/// defaults to 0. Properties are declared after the methods too, so search the whole class when
/// adding one.
/// </summary>
public class Spell
{
    /// <summary>
    /// Catalog key. UpgradedBySpellId and SummonPawnId hold ids in the same catalog, so renaming an
    /// id must update those references.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public SpellType Type { get; set; }

    /// <summary>Max Manhattan distance from caster. For Line spells this is the forward reach.</summary>
    public int Range { get; set; }

    /// <summary>Min Manhattan distance from caster.</summary>
    public int MinRange { get; set; }

    /// <summary>Default area dimensions.</summary>
    public int AreaWidth { get; set; } = 1;
    /// <summary>
    /// With the default 1×1 area only the target tile is covered. For Line spells AreaHeight is the
    /// sideways reach, while Range is the forward reach.
    /// </summary>
    public int AreaHeight { get; set; } = 1;

    public SpellShape Shape { get; set; }

    /// <summary>Number of turns the spell effect persists after cast. 0 = instant.</summary>
    public int Duration { get; set; }

    /// <summary>Turn delay before the spell's Impact phase executes. 0 = cast and impact in the same turn.</summary>
    public int Delay { get; set; }

    /// <summary>
    /// A spell without an explicit level is available from Bronze.
    /// </summary>
    public EvolutionLevel RequiredLevel { get; set; } = EvolutionLevel.Bronze;

    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Order in which this spell's effects are resolved among all simultaneous casters in a turn.
    /// Lower values are processed first. Default 100.
    /// </summary>
    public int ResolutionOrder { get; set; } = 100;

    /// <summary>
    /// Order in which this spell's Impact phase is resolved among pending delayed spells.
    /// Lower values are processed first. Default 100.
    /// </summary>
    public int ImpactResolutionOrder { get; set; } = 100;

    /// <summary> Whether this spell behaves as a trap (hidden until triggered by enemy passing through the area). </summary>
    public bool IsTrap { get; set; }

    /// <summary> Text describing what the caster does when activating this spell. </summary>
    public string CastDescription { get; set; } = string.Empty;

    /// <summary> Text describing what happens to the target when this spell takes effect. </summary>
    public string ImpactDescription { get; set; } = string.Empty;

    /// <summary> Text describing the spell's aura. </summary>
    public string AuraDescription { get; set; } = string.Empty;

    // ── Engine-handled parameters ──────────────────────────────────────────

    /// <summary> This spell is passive — not selected as activation, but used in special situations (e.g. KnockOff). </summary>
    public bool IsPassive { get; set; }

    /// <summary> Rotate caster's sprite toward target on cast. </summary>
    public bool FaceTarget { get; set; }

    /// <summary> When targeting self, push caster in this direction (None = defaults to facing). </summary>
    public DisplacementMode DisplacementMode { get; set; }

    /// <summary> When targeting another pawn, caster moves adjacent to target instead of target moving. </summary>
    public bool CasterMovesToTarget { get; set; }

    /// <summary> Exclude the center tile of area spells (Ring hits 8 surrounding, not center). </summary>
    public bool ExcludeCenterFromAoE { get; set; }

    /// <summary> Effect applied by this spell. </summary>
    public StatusEffectType? AppliedEffect { get; set; }

    /// <summary> Magnitude of the applied effect. </summary>
    public int AppliedEffectValue { get; set; }

    /// <summary> Duration of the applied effect. </summary>
    public int AppliedEffectDuration { get; set; }

    /// <summary> The applied effect goes to the caster. </summary>
    public bool EffectOnSelf { get; set; }

    /// <summary> Apply an effect to another pawn when this spell kills them. </summary>
    public bool ApplyEffectOnKill { get; set; }

    // ── Area & persistence parameters ──────────────────────────────────────

    /// <summary> Only damage pawns on the target tile; leave the tile itself intact
    /// (and keep the piece on it at end of round). Used by SouthwestField so that
    /// bombs are exploded without overwriting the underlying land tile.</summary>
    public bool DamageTargetOnly { get; set; }

    /// <summary> Caster's AbilityDamage/IgnoresInvisibility apply only against the pawn /
    /// land tile at the spell's TargetPosition (the "duel" target chosen in IsValidTarget),
    /// ignoring everything else in the spell's area. Used by IceMagnetic — the caster's
    /// AbilityDamage is forcibly 1 and invisibility is always ignored while anchored.</summary>
    public bool AdjacentDuel { get; set; }

    /// <summary> When this LAND spell is cast, also evolve/strengthen its paired partner pawn(s)
    /// in PersistentCreatedPawns / PersistentEvolvedPawns the same way SpellCatalog.ApplyLandSpellResult
    /// would when that partner cast the same land spell themselves. Used by SantaPack's
    /// ToyFactory and WizardClasses' WizardTower so that either side casting it doubles both
    /// partners' effective durations. Has no effect for pawn-target spells or when no partner
    /// pawn is registered — regular land evolution (SpellCatalog.ApplyLandSpellResult) still
    /// applies on top independently.</summary>
    public bool EvolvesOnCast { get; set; }

    /// <summary> The spell resolves at the caster's position. </summary>
    public bool ResolvesAtCasterPosition { get; set; }

    // ── Duel phase parameters ────────────────────────────────────────────────

    /// <summary>Duel phase for the Cast phase.</summary>
    public SpellDuelPhase DuelPhase { get; set; }

    /// <summary>Duel phase for the Impact phase (if Delay > 0).</summary>
    public SpellDuelPhase ImpactDuelPhase { get; set; }

    /// <summary>If true, pawns in this spell's area are exempt from AuraFightTotal invisibility removal.</summary>
    public bool AppearsInAuraPhase { get; set; }

    /// <summary>Execution order within the Aura fight phase for permanent aura spells. Lower first. Non-permanent auras are unaffected.</summary>
    public int AuraResolutionOrder { get; set; }

    // ── New engine parameters ────────────────────────────────────────────────

    /// <summary>Spell can be cast at a non-Walkable tile (land spells on blank tiles). Default false.</summary>
    public bool CanTargetNonWalkable { get; set; }

    /// <summary>Spell can only target the caster themselves (SelfTarget is false by default).</summary>
    public bool SelfTarget { get; set; }

    /// <summary>Spell can only target allied pawns (not enemies). Default false.</summary>
    public bool AllyTargetOnly { get; set; }

    /// <summary>Flat modifier added to caster's mobility during Mobility phase. Default 0.</summary>
    public int MobilityModifier { get; set; }

    /// <summary>Collected energy per enemy pawn in the spell's area at PreMovement. 0 = disabled. Default 0.</summary>
    public int EnergyStealPerEnemy { get; set; }

    /// <summary>Set caster's ExtraDuelBonus=true if steal > 0. Default false.</summary>
    public bool DuelBonusOnEnergySteal { get; set; }

    /// <summary>Target is hidden on client before resolution (OpponentHidden = true in SpellCastEvent). Default false.</summary>
    public bool HideTargetOnCast { get; set; }

    // ── Area fight restrictions ────────────────────────────────────────────

    /// <summary>Allied pawns in the affected area are hit as well. Default false.</summary>
    public bool HitsAllies { get; set; }

    /// <summary>Destroy target's EnergyCollected and all EnergyTiles in AoE at impact. Default false.</summary>
    public bool DestroysEnergyTiles { get; set; }

    /// <summary>If set, caster will be affected by this effect type at end of casting turn. Default null.</summary>
    public StatusEffectType? CountdownEffectType { get; set; }

    /// <summary>If set, ability requires caster to have this effect active. Default null.</summary>
    public StatusEffectType? RequiresEffect { get; set; }

    /// <summary>If set, this effect is removed from the CASTER at the end of the caster's duel. Default null.</summary>
    public StatusEffectType? RemovesEffectOnSelf { get; set; }

    /// <summary>If true, the caster's tile-duel score is doubled for this spell (Basilisk's GazeProjectile). Default false.</summary>
    public bool DoublesDuelScore { get; set; }

    /// <summary>If true, the caster's mobility for this turn is doubled (SantaClaus' Flight). Default false.</summary>
    public bool DoublesMobility { get; set; }

    // ── Gold upgrade parameters ─────────────────────────────────────────────

    /// <summary> Gold-tier override for Range. Used when a pawn unlocks this spell's gold upgrade. 0 = no override. </summary>
    public int GoldRange { get; set; }

    /// <summary> Gold-tier override for MinRange. Used when a pawn unlocks this spell's gold upgrade. -1 = no override. </summary>
    public int GoldMinRange { get; set; } = -1;

    /// <summary> Gold-tier override for AreaHeight — for Line spells this also widens the perpendicular reach. 0 = no override. </summary>
    public int GoldAreaHeight { get; set; }

    /// <summary> Catalog id of the spell this one replaces when the pawn reaches this spell's level. Null = no upgrade. </summary>
    public string? UpgradedBySpellId { get; set; }

    /// <summary>
    /// Override Range/MinRange/AreaHeight with the Gold-tier fields when they are set (sentinels: 0 / –1 / 0).
    /// </summary>
    public void ApplyGoldUpgrades()
    {
        // Overwrites the base values on this instance, so the pre-gold values are lost. Calling it
        // again changes nothing, because the Gold fields stay as they are. Example: Range 2 with
        // GoldRange 3 gives 3, and Range 2 with GoldRange 0 stays 2. A gold range can therefore
        // never be set to 0 or below.
        if (GoldRange > 0) Range = GoldRange;
        // -1 is the sentinel here, because 0 is a real minimum: GoldMinRange 0 sets MinRange 0,
        // which allows a Manhattan distance of 0 from the caster.
        if (GoldMinRange >= 0) MinRange = GoldMinRange;
        // Like GoldRange, a gold area height of 0 or less is ignored.
        if (GoldAreaHeight > 0) AreaHeight = GoldAreaHeight;
    }

    /// <summary> Shallow copy of this spell. </summary>
    public Spell Clone()
    {
        // Copies fields one by one. The int and bool fields are independent in the copy, so
        // ApplyGoldUpgrades on a clone leaves the source intact. Any reference-type member is
        // shared with the source.
        return (Spell)MemberwiseClone();
    }

    /// <summary>Kill the projectile pawn on target tile entry (if projectile not at target). Default false.</summary>
    public bool KillProjectileOnHit { get; set; }

    /// <summary> After hit, displacement continues — pawn snaps directly to the collapse tile (Cannon). </summary>
    public bool DisplacementFollowsHit { get; set; }

    // ── New parameters ──────────────────────────────────────────────────────

    /// <summary>Energy cost of the spell. Default 0.</summary>
    public int EnergyCost { get; set; }

    /// <summary>"SummonXxx" — catalog ID of pawn to summon; null = not a summon spell. Default null.</summary>
    public string? SummonPawnId { get; set; }

    /// <summary>Display name of the summoned pawn. Default null.</summary>
    public string? SummonPawnName { get; set; }

    /// <summary>The summoned pawn's score in a tile duel. Default 0.</summary>
    public int SummonDuelScore { get; set; }

    /// <summary>Aura type of the summoned pawn.</summary>
    public SummonAuraType SummonAuraType { get; set; }

    /// <summary>If true — summon apply SimultaneousMovement = true. Default false.</summary>
    public bool IsSummonCharge { get; set; }

    /// <summary>If true, add 1 extra SpellAndMovement on SimultaneousMovement.</summary>
    public bool GrantsExtraSummon { get; set; }

    /// <summary>If true, add AbilityTiles to leave shadow on moving in current turn.</summary>
    public bool LeavesShadowOnMove { get; set; }

    /// <summary> How much energy when summoning will be dropped (and they need to be collected).</summary>
    public int SummonEnergyDrop { get; set; } = -1;

    /// <summary> This spell leaves a bomb mark. </summary>
    public bool LeavesBombMark { get; set; }

    /// <summary>If true - reactivate old bomb marks.</summary>
    public bool ReactivatesBombMarks { get; set; }

    /// <summary>If true - move to bomb marks.</summary>
    public bool MovesToBombMarks { get; set; }

    /// <summary>Number of kills required.</summary>
    public int RequiredKills { get; set; }

    /// <summary>Mobility of the summon charge. Default 4.</summary>
    public int SummonChargeMobility { get; set; } = 4;

    /// <summary>Spell hits only the first enemy.</summary>
    public bool HitsFirstEnemyOnly { get; set; }

    /// <summary>Spell hits the enemies' start positions.</summary>
    public bool HitsEnemyStartPositions { get; set; }

    // ── New engine properties (all false by default) ──

    /// <summary>Engine hook: the aura area grows each turn.</summary>
    public bool GrowsAuraEachTurn { get; set; }

    /// <summary>Engine hook: grants a shield to allies.</summary>
    public bool GrantsAllyShield { get; set; }

    /// <summary>Engine hook: caster dies immediately when the delayed spell resolves. Silence's self-sacrifice component.</summary>
    public bool KillsCasterOnImpact { get; set; }

    /// <summary>Engine hook: AppliedEffect triggers at SpellCast instead of ImpactPhase. Silence's pre-mobility silencing.</summary>
    public bool AppliesEffectPreMovement { get; set; }

    /// <summary>Engine hook: caster takes effect damage at end of the Duel phase. Silence countdown.</summary>
    public bool KillsCasterEndOfTurn { get; set; }

    /// <summary> Grants a passive effect to the caster per enemy in AoE at impact time (Mirage). </summary>
    public StatusEffectType? GrantsPassiveEffect { get; set; }

    /// <summary> Magnitude of the granted passive effect. </summary>
    public int GrantsPassiveEffectValue { get; set; }

    /// <summary> Second passive effect (e.g. Hypnosis or Auras grant both Hypnotized and Confused). </summary>
    public StatusEffectType? GrantsPassiveEffect2 { get; set; }

    /// <summary> Magnitude of the second granted passive effect. </summary>
    public int GrantsPassiveEffect2Value { get; set; }

    /// <summary> Hypnosis: remove mind-control effects (Hypnotized) rather than silencing when hit. </summary>
    public bool CleansesControlEffects { get; set; }

    /// <summary> Second applied effect list, e.g. Aura applies Shield + Invisibility.</summary>
    public StatusEffectType? AppliedEffect2 { get; set; }

    /// <summary> Magnitude of the second applied effect. </summary>
    public int AppliedEffect2Value { get; set; }

    /// <summary> Third applied effect, e.g. Jump applies Invisibility + Immobility + Shield (immobility uses its own duration). </summary>
    public StatusEffectType? AppliedEffect3 { get; set; }

    /// <summary> Magnitude of the third applied effect. </summary>
    public int AppliedEffect3Value { get; set; }

    /// <summary> Second applied effect's duration (0 = same as the primary AppliedEffectDuration). </summary>
    public int AppliedEffect2Duration { get; set; }

    /// <summary> Third applied effect's duration (0 = same as the primary AppliedEffectDuration). </summary>
    public int AppliedEffect3Duration { get; set; }

    /// <summary> The spell deals no damage. </summary>
    public bool NoDamage { get; set; }
}
