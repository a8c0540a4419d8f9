using System.Collections.Generic;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic
{
    /// <summary>
    /// One normalized quest objective operation, parsed from the raw objective string.
    /// </summary>
    public class QuestOp
    {
        public string Type;
        public QuestOpKind Kind;
        public int Amount;
        public string Param;
        /// <summary>Every element of the objective, in order.</summary>
        public List<string> Params;
        /// <summary>Per-element goals, or null when the objective has none.</summary>
        public Dictionary<string, int> PerParam;
        public bool IncludeUnscoped;
    }
}
