/*
 * Plain data classes describe a scripted spell preview: units, ground marks, actions grouped into
 * fixed replay turns, and the board framing. The scenario treats the unit keyed "C" as its caster
 * and finds the first cast by that unit.
 */
using System.Collections.Generic;
using System.Linq;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic;

public sealed class SpellPreviewUnit
{
    public string Key       = "";            // action target id: P0..P3, U, C
    public string PawnId    = "";
    public int    Team;
    public EvolutionLevel Level = EvolutionLevel.Bronze;
    public bool   Dead;
    public Position Position;
    public List<StatusEffect> Effects = new();
}

public sealed class SpellPreviewMark
{
    public Position Position;
    /// <summary>
    /// Defaults to "C", the same key the scenario uses to pick its caster.
    /// </summary>
    public string OwnerUnit = "C";
}

public sealed class SpellPreviewAction
{
    public string Unit      = "";
    public ActionType Type;
    public Position   Target = new(-1, -1);
    public string? SpellId;                   // CastSpell
    public string? TargetUnit;                // CastSpell on a unit (enact / place bait)
}

public sealed class SpellPreviewScenario
{
    public string PawnId  = "";
    public string SpellId = "";               // "activate" = pawn active, else the pawn's spell
    public string Shows   = "";               // "danger" | "move" | "attack"
    public string? Variant = "";
    public string Title   = "";
    public List<string> Captions = new();

    public int  Energy      = -1;
    public bool ShowMoveTiles;
    public List<Position> Holes = new();
    public List<SpawnPoint>         Spawns = new();
    public List<SpellPreviewUnit>   Units  = new();
    public List<List<SpellPreviewAction>> Turns = new();   // fixed replay turns
    public List<EnergyPickup>       Orbs   = new();
    public List<SpellPreviewMark>   Marks  = new();

    /// <summary>
    /// Center plus half-extents on each axis; the defaults span 4 to 10 around (7, 7).
    /// </summary>
    public Position FrameCenter = new(7, 7);
    public float    FrameHalfX  = 3f;
    public float    FrameHalfY  = 3f;

    /// <summary>
    /// The first unit keyed "C" wins, so later duplicates are ignored; null when there is none.
    /// </summary>
    public SpellPreviewUnit? Caster      => Units.FirstOrDefault(u => u.Key == "C");
    /// <summary>
    /// Scans turns in order, then actions within each turn, so the earliest match wins. A null or
    /// empty SpellId counts as a cast of the scenario's spell; null when nothing matches.
    /// </summary>
    public SpellPreviewAction? FirstCast => Turns.SelectMany(t => t)
        .FirstOrDefault(a => a.Unit == "C" && a.Type == ActionType.CastSpell
                             && (string.IsNullOrEmpty(a.SpellId) || a.SpellId == SpellId));
}
