using System.Collections.Generic;

namespace Jaldeno.Core.Models
{
    /// <summary>
    /// Résolution d'un duel entre deux pions
    /// </summary>
    public class DuelEvent : TurnEvent
    {
        /// <summary>
        /// Ids default to an empty string rather than null, so an unset id reads as empty.
        /// </summary>
        public string Pawn1Id { get; set; } = string.Empty;
        public string Pawn2Id { get; set; } = string.Empty;
        public string Pawn1PlayerId { get; set; } = string.Empty;
        public string Pawn2PlayerId { get; set; } = string.Empty;
        public Position Position { get; set; }
        public string? WinnerId { get; set; } // null si égalité/destruction mutuelle
        public bool BothDied { get; set; } // true si les deux pions sont morts
        public int Pawn1Score { get; set; }
        public int Pawn2Score { get; set; }

        /// <summary>
        /// True when the duel was triggered by an adjacent-tile challenge.
        /// The side that initiated the challenge stays at its previous position;
        /// the other side moves onto the contested tile.
        /// </summary>
        public bool IsAdjacentDuel { get; set; }
        /// <summary>
        /// These are per-side positions. In an adjacent duel the side that started the challenge
        /// stays on its previous tile, so these can differ from Position.
        /// </summary>
        public Position Pawn1Position { get; set; }
        public Position Pawn2Position { get; set; }

        /// <summary>
        /// This list is nullable and stays null unless set, so check it before iterating.
        /// </summary>
        public List<DuelParticipant>? Participants { get; set; }
        public int EnergyDropAmount { get; set; }
        public int EnergyCollectedAmount { get; set; }
    }

    /// <summary>
    /// Un pion est éliminé (sort fatal)
    /// </summary>
    public class EliminationEvent : TurnEvent
    {
        public string PlayerId { get; set; } = string.Empty;
        public int Placement { get; set; } // 1er, 2e...
    }
}
