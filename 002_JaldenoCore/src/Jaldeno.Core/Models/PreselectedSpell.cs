namespace Jaldeno.Core.Models;

/// <summary>
/// The spell a duellist brings into a duel, as recorded on its <see cref="DuelParticipant"/>.
/// </summary>
public class PreselectedSpell
{
    public string SpellId { get; set; } = string.Empty;
    public int Duration { get; set; }
}
