using System.Collections.Generic;
using System.Linq;

namespace Jaldeno.Core.Models;

/// <summary>
/// Pawn definition loaded from pawns.json (PawnDataLoader); CreatePawn places one on the board
/// </summary>
public class PawnTemplate
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public PawnClass Class { get; set; }
    public bool IsKing { get; set; }
    public int Mobility { get; set; }
    public int DuelScore { get; set; }
    public int RespawnCost { get; set; }
    public int EvolutionCostSilver { get; set; }
    public int EvolutionCostGold { get; set; }
    public int EnergyDropOverride { get; set; } = -1;
    public int ShieldPerTurn { get; set; }
    public bool CanResurrect { get; set; }
    public bool IsAllyTargetable { get; set; } = true;
    public List<Spell> Spells { get; set; } = new();

    /// <summary>New Bronze pawn of this template for a player, on a tile (id "{playerId}_{templateId}").</summary>
    public Pawn CreatePawn(string playerId, Position position)
    {
        return new Pawn
        {
            Id = $"{playerId}_{Id}",
            Name = Name,
            PlayerId = playerId,
            Class = Class,
            Position = position,
            IsKing = IsKing,
            Mobility = Mobility,
            DuelScore = DuelScore,
            RespawnCost = RespawnCost,
            EvolutionCostSilver = EvolutionCostSilver,
            EvolutionCostGold = EvolutionCostGold,
            EnergyDropOverride = EnergyDropOverride,
            ShieldPerTurn = ShieldPerTurn,
            CanResurrect = CanResurrect,
            IsAllyTargetable = IsAllyTargetable,
            Spells = Spells.ToList(),
        };
    }
}
