/*
 * Holds the turn events a spell produced and the board tiles it affected.
 */
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic
{
    public class SpellExecutionResult
    {
        public List<TurnEvent> Effects { get; set; } = new List<TurnEvent>();
        public List<Position> AffectedTiles { get; set; } = new List<Position>();
    }
}
