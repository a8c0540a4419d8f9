/*
 * Plain data holders for a match record, covering per-pawn tallies and turn-stamped moments.
 * String properties default to empty rather than null, and the classes hold no logic of their own.
 */
namespace Jaldeno.Core.Models;

public class MatchRecordPawn
{
    public string Template { get; set; } = "";
    public bool Mine { get; set; }
    public int Kills { get; set; }
    public int Deaths { get; set; }
    public int Lv2Order { get; set; }
    public int Lv3Order { get; set; }
}

public class MatchRecordMoment
{
    public int Turn { get; set; }
    public string Kind { get; set; } = "";
    public string Actor { get; set; } = "";
    public string Target { get; set; } = "";
    public bool ActorMine { get; set; }
    public bool TargetMine { get; set; }
    public int Level { get; set; }
}
