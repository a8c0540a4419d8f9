using System.Collections.Generic;

namespace Jaldeno.Core.Logic
{
    public class SpellExecutionResult
    {
        public List<Jaldeno.Core.Models.TurnEvent> Effects { get; set; } = new List<Jaldeno.Core.Models.TurnEvent>();
        public List<Jaldeno.Core.Models.Position> AffectedTiles { get; set; } = new List<Jaldeno.Core.Models.Position>();
    }
}
