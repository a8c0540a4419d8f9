namespace Jaldeno.Core.Models;

/// <summary>
/// Game wallet as displayed to the player.
/// </summary>
public class CurrencyBalance
{
    /// <summary>
    /// Display-only holder. Nothing here checks the values, so any int, negative included, can be
    /// stored.
    /// </summary>
    public int Gold { get; set; }
    public int Diamonds { get; set; }
}
