using System.Collections.Generic;

namespace Jaldeno.Core.Models;

public abstract class TurnEvent
{
    /// <summary>
    /// FilterForPlayer sorts by this value before tracking visibility, so it decides which events
    /// come before an invisibility change.
    /// </summary>
    public int Order { get; set; }
    /// <summary>
    /// Taken from the runtime class name, so renaming a subclass changes this string.
    /// </summary>
    public string EventType => GetType().Name;
}

public class MoveEvent : TurnEvent
{
    public string PawnId { get; set; } = string.Empty;
    public string PlayerId { get; set; } = string.Empty;
    public Position From { get; set; }
    public Position To { get; set; }
    /// <summary>Full path including From and To. Included so all devices animate identically.</summary>
    public List<Position> Path { get; set; } = new();

    /// <summary>Mobility value of the pawn at the time of movement. Used for SpeedBoost trail calculation.</summary>
    public int Mobility { get; set; }

    /// <summary>True when the move is a teleport to a bomb mark.</summary>
    public bool IsBombMarkTeleport { get; set; }
}
