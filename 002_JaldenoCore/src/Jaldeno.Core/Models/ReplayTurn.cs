using System.Collections.Generic;

namespace Jaldeno.Core.Models;

/// <summary>
/// One replay turn — every player's PlayerActions for this turn plus the events the
/// engine emitted while resolving those actions.
///
/// Player1Actions / Player2Actions are kept as convenient shims
/// that read/write index 0 / 1 of <see cref="AllPlayerActions"/>.
/// </summary>
public class ReplayTurn
{
    public int TurnNumber { get; set; }

    /// <summary>Per-player committed actions for this turn, in seat order.</summary>
    public List<PlayerActions> AllPlayerActions { get; set; } = new();

    /// <summary> Compat shim: index 0 of <see cref="AllPlayerActions"/>. </summary>
    public PlayerActions? Player1Actions
    {
        // Returns null when seat 0 has never been filled, rather than throwing.
        get => AllPlayerActions.Count > 0 ? AllPlayerActions[0] : null;
        set
        {
            while (AllPlayerActions.Count < 1) AllPlayerActions.Add(null!);
            AllPlayerActions[0] = value!;
        }
    }

    /// <summary> Compat shim: index 1 of <see cref="AllPlayerActions"/>. </summary>
    public PlayerActions? Player2Actions
    {
        get => AllPlayerActions.Count > 1 ? AllPlayerActions[1] : null;
        // Setting seat 1 on an empty list first pads seat 0 with null, so code reading
        // AllPlayerActions must allow null entries.
        set
        {
            while (AllPlayerActions.Count < 2) AllPlayerActions.Add(null!);
            // Overwrites seat 1 without touching seat 0 or any later seats.
            AllPlayerActions[1] = value!;
        }
    }

    /// <summary>Every event the engine emitted while resolving all per-player actions this turn.</summary>
    public List<TurnEvent> Events { get; set; } = new();
}
