/*
 * Holds per-puzzle AI settings: the action limit, the evaluation limit and the win rules.
 */
using System.Collections.Generic;
using System.Text.Json;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic
{
    public class PuzzleAIConfig
    {
        public int actionsPerTurn;
        public int aiMaxEvaluations;
        public List<PuzzleWinRuleData> winConditions;
    }
}
