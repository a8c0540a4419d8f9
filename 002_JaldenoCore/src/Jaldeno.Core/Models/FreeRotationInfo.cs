using System.Collections.Generic;

namespace Jaldeno.Core.Models;

/// <summary>
/// EndsAt is kept as text, and nothing here parses or checks it.
/// </summary>
public class FreeRotationInfo
{
    /// <summary>UTC timestamp when free rotation ends.</summary>
    public string? EndsAt { get; set; }
    /// <summary>Pawn IDs of classes free for the current period.</summary>
    public List<string> FreePawnIds { get; set; } = new();
}
