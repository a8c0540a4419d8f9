using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Jaldeno.Core.Models;

/// <summary>
/// A pawn on the board (king, champion, summon or shadow)
/// </summary>
public class Pawn
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string PlayerId { get; set; } = string.Empty;
    public int TeamId { get; set; } = -1;
    public PawnClass Class { get; set; }
    public string? SkinId { get; set; }

    public Position Position { get; set; }
    // Case de départ (posée au premier tour), pour les renvois au spawn.
    public Position? StartPosition { get; set; }

    public bool IsAlive { get; set; } = true;
    public bool IsKing { get; set; }
    public int Health { get; set; } = 1;
    public int Shield { get; set; }
    public int ShieldPerTurn { get; set; }

    public EvolutionLevel Level { get; set; } = EvolutionLevel.Bronze;
    public int Mobility { get; set; }
    // Bonus/malus de mobilité des auras, remis à 0 à chaque tour.
    public int MobilityBonus { get; set; }
    public int DuelScore { get; set; }

    public int RespawnCost { get; set; }
    public int EvolutionCostSilver { get; set; }
    public int EvolutionCostGold { get; set; }
    // Énergie lâchée à la mort (-1 = valeur par défaut).
    public int EnergyDropOverride { get; set; } = -1;
    public bool CanResurrect { get; set; }
    public bool IsAllyTargetable { get; set; } = true;

    // Invocations et ombres
    public bool IsSummon { get; set; }
    public bool IsShadow { get; set; }
    public string? SummonOwnerPawnId { get; set; }
    public SummonAuraType SummonAuraType { get; set; }

    // Sort retardé du pion (annulé à sa mort).
    [JsonIgnore]
    public string? DelayedSpellId => Spells.FirstOrDefault(s => s.Delay > 0)?.Id;

    public List<Spell> Spells { get; set; } = new();
    public List<StatusEffect> StatusEffects { get; set; } = new();

    // ── Derived ──────────────────────────────────────────────────────────

    /// <summary>Kill counter, kept as a Kills status effect.</summary>
    [JsonIgnore]
    public int Kills => GetEffectValue(StatusEffectType.Kills);

    /// <summary>The pawn has a spell gated by kills, so its kills are counted.</summary>
    [JsonIgnore]
    public bool TracksKills => Spells.Any(s => s.RequiredKills > 0);

    /// <summary>Spells unlocked at the current level (and kill count).</summary>
    [JsonIgnore]
    public List<Spell> AvailableSpells => Spells.Where(IsUnlocked).ToList();

    private bool IsUnlocked(Spell spell) => spell.RequiredLevel <= Level && Kills >= spell.RequiredKills;

    public Spell? FindAvailableSpell(Func<Spell, bool> match) => Spells.FirstOrDefault(s => IsUnlocked(s) && match(s));

    public Spell? FindAvailableSpellById(string spellId) => FindAvailableSpell(s => s.Id == spellId);

    public bool HasAvailableSpell(Func<Spell, bool> match) => Spells.Any(s => IsUnlocked(s) && match(s));

    /// <summary>Mobility with aura bonus/malus and own passive bonus, doubled by a passive that doubles it (never below 0).</summary>
    [JsonIgnore]
    public int EffectiveMobility
    {
        get
        {
            int mobility = Mobility + MobilityBonus
                + Spells.Where(s => s.IsPassive && s.EffectOnSelf && IsUnlocked(s)).Sum(s => s.MobilityModifier);
            if (HasAvailableSpell(s => s.IsPassive && s.DoublesMobility)) mobility *= 2;
            return Math.Max(0, mobility);
        }
    }

    /// <summary>Paralysis, Freeze, Immobile or Stun: the pawn cannot move.</summary>
    [JsonIgnore]
    public bool IsMovementBlocked =>
        HasEffect(StatusEffectType.Paralysis) || HasEffect(StatusEffectType.Freeze)
        || HasEffect(StatusEffectType.Immobile) || HasEffect(StatusEffectType.Stun);

    /// <summary>An active dash (the caster moves to its target) lets the pawn leave a blocked tile.</summary>
    [JsonIgnore]
    public bool HasEscapeDash => HasAvailableSpell(s => !s.IsPassive && s.CasterMovesToTarget);

    /// <summary>A passive that doubles the duel score is unlocked.</summary>
    [JsonIgnore]
    public bool HasDoubledDuelScore => HasAvailableSpell(s => s.IsPassive && s.DoublesDuelScore);

    /// <summary>Kings always; a champion that can resurrect only at level 3 (Gold).</summary>
    [JsonIgnore]
    public bool CanResurrectNow => IsKing || (CanResurrect && Level >= EvolutionLevel.Gold);

    public bool HasEffect(StatusEffectType type) => StatusEffects.Any(e => e.Type == type);

    /// <summary>Summed value of the effects of this type (DuelBonus stacks), 0 when absent.</summary>
    public int GetEffectValue(StatusEffectType type) => StatusEffects.Where(e => e.Type == type).Sum(e => e.Value);

    /// <summary>
    /// Starts the pawn at a given level with the stats an evolution would give
    /// (+1 duel score per level, Gold upgrades when a Gold passive exists).
    /// </summary>
    public void SetStartingLevel(EvolutionLevel level)
    {
        if (level == Level) return;
        DuelScore += (int)level - (int)Level;
        Level = level;
        if (Level == EvolutionLevel.Gold)
            ApplyGoldSpellUpgrades();
    }

    /// <summary>
    /// Gold upgrades of the active spells, given on reaching Gold when the pawn has a Gold passive.
    /// The spells are copied first so the originals can be restored when the passive passes back.
    /// </summary>
    public void ApplyGoldSpellUpgrades()
    {
        if (!Spells.Any(s => s.IsPassive && s.RequiredLevel == EvolutionLevel.Gold)) return;
        OwnSpellsBeforeMutation();
        foreach (var spell in Spells)
        {
            if (!spell.IsPassive)
                spell.ApplyGoldUpgrades();
        }
    }

    /// <summary>
    /// Spells are shared with the template and with cloned states: take private
    /// copies before changing them, so the shared originals stay intact.
    /// </summary>
    public void OwnSpellsBeforeMutation()
    {
        Spells = Spells.Select(s => s.Clone()).ToList();
    }

    /// <summary>Copy for state snapshots (spells shared, effects copied).</summary>
    public Pawn Clone()
    {
        var clone = (Pawn)MemberwiseClone();
        clone.Spells = new List<Spell>(Spells);
        clone.StatusEffects = StatusEffects.Select(e => e.Clone()).ToList();
        return clone;
    }
}
