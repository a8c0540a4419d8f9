using System;
using System.Linq;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Bots
{
    /// <summary>
    /// Wrapper over <see cref="GameStateFilter.FilterForObserver"/> that keeps the bot from
    /// "knowing" what a human in its seat could not see: hidden enemy pawns, the spells
    /// they cast, and hidden enemy tile effects.
    /// </summary>
    public static class BotVisionFilter
    {
        /// <summary>
        /// A copy of <paramref name="state"/> filtered the same way a human player seeing
        /// through <paramref name="botPlayerId"/>'s eyes would be, PLUS: enemy pawns off the
        /// board (negative coordinates) and their summons, pending spells cast by them,
        /// targets of other enemy pending spells, and hidden enemy tile effects are removed.
        /// </summary>
        public static GameState Filter(GameState state, string botPlayerId)
        {
            var humanView = GameStateFilter.FilterForObserver(state, botPlayerId);
            if (humanView == null) return state; // spectator/unknown observer — no filtering to do/undo
            // Only enemies need re-filtering: the human view already keeps the bot's
            // own pawns and effects.
            bool IsEnemy(string playerId) => !string.IsNullOrEmpty(playerId) && state.AreEnemies(playerId, botPlayerId);

            // Negative coordinates mark an off-board pawn, and only enemy pawns are dropped by
            // this test.
            var hiddenPawnIds = humanView.Pawns
                .Where(p => IsEnemy(p.PlayerId) && (p.Position.X < 0 || p.Position.Y < 0))
                .Select(p => p.Id)
                .ToHashSet(StringComparer.Ordinal);

            foreach (var p in humanView.Pawns)
            {
                // An enemy summon whose owner is hidden is hidden too.
                if (IsEnemy(p.PlayerId) && !string.IsNullOrEmpty(p.SummonOwnerPawnId) && hiddenPawnIds.Contains(p.SummonOwnerPawnId))
                    hiddenPawnIds.Add(p.Id);
            }

            if (hiddenPawnIds.Count > 0)
                humanView.Pawns.RemoveAll(p => hiddenPawnIds.Contains(p.Id));

            // Pending spells aren't the bot's to remember either if the caster is an
            // enemy pawn a human couldn't see on the board.
            humanView.PendingDelayedSpells.RemoveAll(pending =>
            {
                var ownerId = OwnerOf(pending.CasterId);
                if (!IsEnemy(ownerId)) return false;
                return hiddenPawnIds.Contains(pending.CasterId) || pending.CasterPosition.X < 0 || pending.CasterPosition.Y < 0;
            });

            // For the remaining enemy pending spells the bot keeps the caster but loses the
            // target, unless the spell resolves at the caster's own position.
            foreach (var pending in humanView.PendingDelayedSpells)
            {
                if (!IsEnemy(OwnerOf(pending.CasterId))) continue;

                // The caster is looked up in the unfiltered state. If the caster or the spell
                // can't be found, the target is hidden as well.
                var caster = state.Pawns.FirstOrDefault(p => p.Id == pending.CasterId);
                var spell = caster?.Spells.FirstOrDefault(s => s.Id == pending.SpellId);
                // (-1, -1) follows the same negative-coordinate convention as off-board pawns.
                if (spell == null || !spell.ResolvesAtCasterPosition)
                    pending.TargetPosition = new Position(-1, -1);
            }

            // Only hidden effects whose source is an enemy are removed; the bot's own hidden
            // effects stay.
            humanView.TileEffects.RemoveAll(te => te.IsHidden && IsEnemy(OwnerOf(te.SourcePawnId)));

            return humanView;
        }

        /// <summary>
        /// Treats the text before the first underscore of a pawn id as its player id, and returns
        /// an id without an underscore whole. A null or empty id yields an empty string, which
        /// IsEnemy never counts as an enemy.
        /// </summary>
        private static string OwnerOf(string? pawnId)
        {
            if (string.IsNullOrEmpty(pawnId)) return string.Empty;
            var underscore = pawnId.IndexOf('_');
            return underscore < 0 ? pawnId : pawnId.Substring(0, underscore);
        }
    }
}
