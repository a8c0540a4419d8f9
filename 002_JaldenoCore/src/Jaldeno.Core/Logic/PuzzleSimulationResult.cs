/*
 * Carries one puzzle simulation's outcome: solved or not, failure code and message, turns played
 * and evaluations counted.
 */
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic
{
    public class PuzzleSimulationResult
    {
        public bool IsSolved { get; set; }
        public string FailureCode { get; set; }
        public string FailureMessage { get; set; }
        public int TurnsPlayed { get; set; }
        public int TotalEvaluations { get; set; }
    }
}
