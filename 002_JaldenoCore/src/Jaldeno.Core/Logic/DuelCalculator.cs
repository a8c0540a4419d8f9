/*
 * Resolves a duel between two pawns and computes each pawn's effective duel score. ResolveDuel
 * first checks the WinAllDuels effect. If only one pawn has it, that pawn wins with a reported
 * score of 99. If both have it, both die. Otherwise it compares effective scores, and equal scores
 * kill both pawns. PreselectSpellForDuel picks a spell on its own and does not call ResolveDuel.
 */
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic;

/// <summary>
/// WinnerId stays null whenever BothDied is true.
/// </summary>
public class DuelResult
{
    public string? WinnerId { get; set; }
    public bool BothDied { get; set; }
    public int Pawn1Score { get; set; }
    public int Pawn2Score { get; set; }
}

public class DuelCalculator
{
    /// <summary>
    /// The spell a pawn brings into a duel on the given tile: its first unlocked spell that
    /// doubles its duel score or gives itself a duel bonus. None on a hole or when silenced.
    /// </summary>
    public Spell? PreselectSpellForDuel(Pawn pawn, TileType tile, GameState state)
    {
        // A pawn on a hole or a silenced pawn brings no spell.
        if (tile == TileType.Hole || pawn.HasEffect(StatusEffectType.Silence))
            return null;

        // Takes the first match in AvailableSpells order.
        return pawn.AvailableSpells.FirstOrDefault(s => s.DoublesDuelScore
            || (s.EffectOnSelf && (s.AppliedEffect == StatusEffectType.DuelBonus
                || s.AppliedEffect == StatusEffectType.WinAllDuels)));
    }

    public DuelResult ResolveDuel(Pawn pawn1, Pawn pawn2)
    {
        var pawn1HasWinAll = pawn1.HasEffect(StatusEffectType.WinAllDuels);
        var pawn2HasWinAll = pawn2.HasEffect(StatusEffectType.WinAllDuels);

        if (pawn1HasWinAll && !pawn2HasWinAll)
        {
            // 99 is a fixed display value, not a computed score; the loser's real score is still
            // reported.
            return new DuelResult
            {
                WinnerId = pawn1.Id,
                BothDied = false,
                Pawn1Score = 99,
                Pawn2Score = CalculateEffectiveDuelScore(pawn2)
            };
        }

        if (pawn2HasWinAll && !pawn1HasWinAll)
        {
            return new DuelResult
            {
                WinnerId = pawn2.Id,
                BothDied = false,
                Pawn1Score = CalculateEffectiveDuelScore(pawn1),
                Pawn2Score = 99
            };
        }

        // Both pawns have WinAllDuels, so there is no winner and both die.
        if (pawn1HasWinAll && pawn2HasWinAll)
        {
            return new DuelResult
            {
                BothDied = true,
                Pawn1Score = 99,
                Pawn2Score = 99
            };
        }

        var score1 = CalculateEffectiveDuelScore(pawn1);
        var score2 = CalculateEffectiveDuelScore(pawn2);

        // Example: effective scores of 4 and 4 kill both pawns.
        if (score1 == score2)
        {
            return new DuelResult
            {
                BothDied = true,
                Pawn1Score = score1,
                Pawn2Score = score2
            };
        }

        return new DuelResult
        {
            WinnerId = score1 > score2 ? pawn1.Id : pawn2.Id,
            BothDied = false,
            Pawn1Score = score1,
            Pawn2Score = score2
        };
    }

    /// <summary>
    /// Public access to the same score calculation that ResolveDuel uses.
    /// </summary>
    public int GetEffectiveDuelScore(Pawn pawn)
    {
        return CalculateEffectiveDuelScore(pawn);
    }

    private int CalculateEffectiveDuelScore(Pawn pawn)
    {
        var baseScore = pawn.DuelScore;
        var bonusScore = pawn.GetEffectValue(StatusEffectType.DuelBonus);
        var malusScore = pawn.GetEffectValue(StatusEffectType.DuelMalus);
        // Example: DuelScore 3, bonus 2, malus 1 gives 4, or 8 when doubled. Doubling comes after
        // the malus, and no floor is applied, so a malus larger than base plus bonus yields a
        // negative score.
        var total = baseScore + bonusScore - malusScore;
        if (pawn.HasDoubledDuelScore) total *= 2;
        return total;
    }
}
