namespace Jaldeno.Core.Models
{
    /// <summary>
    /// Značka Puzzle bomb.
    /// </summary>
    public class PuzzleBombMarkData
    {
        public const string TeamPlayer = "player";
        public const string TeamEnemy = "enemy";

        /// <summary> Poziţa značky na mapě. </summary>
        public Position Position { get; set; }

        /// <summary> Hráč (team) majitele pawnu. </summary>
        public string Team { get; set; } = TeamPlayer;

        /// <summary> Id pawnu, který spell vyvolal. </summary>
        public string OwnerPawnId { get; set; } = string.Empty;

        public bool IsPlayerTeam()
        {
            // Any Team value other than "enemy", including empty or unexpected strings, counts as
            // the player's team.
            return Team != TeamEnemy;
        }

        public PuzzleBombMarkData Clone()
        {
            // The copy carries the same three values, so changing the clone's Team or OwnerPawnId
            // leaves the source mark unchanged.
            return new PuzzleBombMarkData
            {
                Team = Team,
                OwnerPawnId = OwnerPawnId,
                Position = Position,
            };
        }
    }
}
