/*
 * Turns a player's turn events and end-of-match game state into lists of QuestOp progress records.
 * A pawn id is split at its first underscore into an owner prefix and a template suffix. OwnerOf
 * decides which events count for the player, and TemplateOf keys the per-pawn counters. The two
 * turn methods fill counters in one pass over the events and emit an op only for counters above
 * zero, while MatchEnd reads the final pawn list instead. All methods are static, share no state,
 * and return an empty list when the input or player id is null or empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic
{
    public static class QuestTally
    {
        /// <summary>
        /// Returns everything after the first underscore, so "p1_knight_2" gives "knight_2". An id
        /// with no underscore is returned whole, so its template equals its owner.
        /// </summary>
        public static string TemplateOf(string pawnId)
        {
            if (string.IsNullOrEmpty(pawnId)) return string.Empty;
            int i = pawnId.IndexOf('_');
            return i < 0 ? pawnId : pawnId.Substring(i + 1);
        }

        /// <summary>
        /// Returns the text before the first underscore, so "p1_knight" gives "p1". Without an
        /// underscore the whole id is the owner.
        /// </summary>
        public static string OwnerOf(string pawnId)
        {
            if (string.IsNullOrEmpty(pawnId)) return string.Empty;
            int i = pawnId.IndexOf('_');
            return i < 0 ? pawnId : pawnId.Substring(0, i);
        }

        /// <summary>
        /// Adds amount to the counter under key, starting a missing key at zero. Empty keys and
        /// zero or negative amounts are dropped, so no zero entries appear.
        /// </summary>
        private static void Add(Dictionary<string, int> map, string key, int amount)
        {
            if (string.IsNullOrEmpty(key) || amount <= 0) return;
            map.TryGetValue(key, out int cur);
            map[key] = cur + amount;
        }

        /// <summary>Дуелі, еволюції, енергія.</summary>
        public static List<QuestOp> TurnDuelsAndEvolutions(IEnumerable<TurnEvent> events, string playerId)
        {
            var ops = new List<QuestOp>();
            if (events == null || string.IsNullOrEmpty(playerId)) return ops;

            int wins = 0, energyOut = 0, energyIn = 0;
            Dictionary<string, int> evolve = null;

            foreach (var e in events)
            {
                // When the duel lists participants, each winning participant of this player adds
                // one win. Otherwise WinnerId decides, and a duel where both sides died gives no
                // win.
                if (e is DuelEvent d)
                {
                    if (d.Participants != null && d.Participants.Count > 0)
                    {
                        foreach (var p in d.Participants)
                            if (p.IsWinner && p.PlayerId == playerId) wins++;
                    }
                    else if (!d.BothDied && !string.IsNullOrEmpty(d.WinnerId) && OwnerOf(d.WinnerId) == playerId)
                    {
                        wins++;
                    }
                }
                else if (e is EvolveEvent el && !string.IsNullOrEmpty(el.PawnId))
                {
                    if (OwnerOf(el.PawnId) == playerId)
                    {
                        string t = TemplateOf(el.PawnId);
                        if (!string.IsNullOrEmpty(t))
                        {
                            // Created only on the first evolution, so evolve stays null and no
                            // EVOLVE_PAWNS op is produced when none of this player's pawns
                            // evolved.
                            evolve = evolve ?? new Dictionary<string, int>();
                            Add(evolve, t, 1);
                        }
                        if (el.EnergyCost > 0) energyOut += el.EnergyCost;
                    }
                }
                else if (e is ResurrectEvent rs)
                {
                    // The cost is charged to the king's owner when KingId is set, otherwise to the
                    // owner of the revived pawn.
                    if (rs.EnergyCost > 0 && OwnerOf(string.IsNullOrEmpty(rs.KingId) ? rs.RevivedPawnId : rs.KingId) == playerId)
                        energyOut += rs.EnergyCost;
                }
                else if (e is EnergyCollectedEvent col)
                {
                    // An explicit PlayerId wins; only when it is empty is the collecting pawn's
                    // owner used. The same rule applies to income below.
                    if (col.Amount > 0 && (string.IsNullOrEmpty(col.PlayerId) ? OwnerOf(col.PawnId) : col.PlayerId) == playerId)
                        energyIn += col.Amount;
                }
                else if (e is EnergyIncomeEvent inc)
                {
                    if (inc.Amount > 0 && (string.IsNullOrEmpty(inc.PlayerId) ? OwnerOf(inc.PawnId) : inc.PlayerId) == playerId)
                        energyIn += inc.Amount;
                }
                else if (e is EnergyStealEvent st)
                {
                    // Stolen energy counts as income for the owner of the pawn that stole it.
                    if (st.Amount > 0 && OwnerOf(st.SourcePawnId) == playerId)
                        energyIn += st.Amount;
                }
            }

            // Ops come out in a fixed order (wins, evolutions, spent energy, collected energy) and
            // only for nonzero totals.
            if (wins > 0)
                ops.Add(new QuestOp { Type = "WIN_DUELS", Kind = QuestOpKind.Single, Amount = wins });
            if (evolve != null)
                ops.Add(new QuestOp { Type = "EVOLVE_PAWNS", Kind = QuestOpKind.PerParam, PerParam = evolve, IncludeUnscoped = true });
            if (energyOut > 0)
                ops.Add(new QuestOp { Type = "SPEND_ENERGY", Kind = QuestOpKind.Single, Amount = energyOut });
            if (energyIn > 0)
                ops.Add(new QuestOp { Type = "COLLECT_ENERGY", Kind = QuestOpKind.Single, Amount = energyIn });

            return ops;
        }

        /// <summary>Дії фігур: закляття, кроки, дії та вбивства.</summary>
        public static List<QuestOp> TurnPawnActions(IEnumerable<TurnEvent> events, string playerId)
        {
            var ops = new List<QuestOp>();
            if (events == null || string.IsNullOrEmpty(playerId)) return ops;

            var spells  = new Dictionary<string, int>();
            var moves   = new Dictionary<string, int>();
            var kills   = new Dictionary<string, int>();
            var killSp  = new Dictionary<string, int>();

            foreach (var e in events)
            {
                if (e is SpellCastEvent sc)
                {
                    if (string.IsNullOrEmpty(sc.SpellId)) continue;
                    if (OwnerOf(sc.CasterId) != playerId) continue;
                    Add(spells, sc.SpellId, 1);
                }
                else if (e is MoveEvent mv)
                {
                    // A path includes the start tile, so four positions mean three steps. A
                    // missing path, or one with a single position, falls back to the From-to-To
                    // distance.
                    int steps = mv.Path != null && mv.Path.Count > 1 ? mv.Path.Count - 1 : mv.From.DistanceTo(mv.To);
                    if (steps <= 0 || OwnerOf(mv.PawnId) != playerId) continue;
                    Add(moves, TemplateOf(mv.PawnId), steps);
                }
                else if (e is DamageEvent dmg)
                {
                    // Only a kill by this player's pawn on a pawn of another owner counts, so
                    // killing one's own pawn adds nothing.
                    if (!dmg.Killed || string.IsNullOrEmpty(dmg.SourcePawnId)) continue;
                    if (OwnerOf(dmg.SourcePawnId) != playerId || OwnerOf(dmg.TargetPawnId) == playerId) continue;
                    Add(kills, TemplateOf(dmg.SourcePawnId), 1);
                    // A killing blow that carried a spell id also counts once under that spell.
                    if (!string.IsNullOrEmpty(dmg.SourceSpellId) && OwnerOf(dmg.TargetPawnId) != OwnerOf(dmg.SourcePawnId))
                        Add(killSp, dmg.SourceSpellId, 1);
                }
                else if (e is DuelEvent d)
                {
                    if (d.Participants != null && d.Participants.Count > 0)
                    {
                        // Each dead non-winner is credited to every winning pawn of this player.
                        // For example, two dead losers and one winning pawn add 2 kills under that
                        // pawn's template.
                        int deaths = d.Participants.Count(p => p.Died && !p.IsWinner);
                        if (deaths > 0)
                        {
                            foreach (var p in d.Participants)
                            {
                                if (!p.IsWinner || string.IsNullOrEmpty(p.PawnId)) continue;
                                if (OwnerOf(p.PawnId) != playerId) continue;
                                Add(kills, TemplateOf(p.PawnId), deaths);
                            }
                        }
                    }
                    else if (!d.BothDied && !string.IsNullOrEmpty(d.WinnerId) && OwnerOf(d.WinnerId) == playerId)
                    {
                        // Without participants, the WinnerId pawn gets one kill unless both pawns
                        // died.
                        Add(kills, TemplateOf(d.WinnerId), 1);
                    }
                }
            }

            // KILL_PAWNS is the only op here with IncludeUnscoped false, which QuestTallyTotal
            // encodes as kind Q instead of P.
            if (spells.Count  > 0) ops.Add(new QuestOp { Type = "CAST_SPELL",       Kind = QuestOpKind.PerParam, PerParam = spells, IncludeUnscoped = true });
            if (moves.Count   > 0) ops.Add(new QuestOp { Type = "MOVE_DISTANCE",    Kind = QuestOpKind.PerParam, PerParam = moves,  IncludeUnscoped = true });
            if (kills.Count   > 0) ops.Add(new QuestOp { Type = "KILL_PAWNS",       Kind = QuestOpKind.PerParam, PerParam = kills,  IncludeUnscoped = false });
            if (killSp.Count  > 0) ops.Add(new QuestOp { Type = "KILL_WITH_SPELL",   Kind = QuestOpKind.PerParam, PerParam = killSp, IncludeUnscoped = true });

            return ops;
        }

        /// <summary>Завершення партії: зіграні партії, рейтинг, перемога, фігури.</summary>
        public static List<QuestOp> MatchEnd(GameState state, string playerId, bool isWinner, bool ranked)
        {
            var ops = new List<QuestOp>();
            if (state == null || string.IsNullOrEmpty(playerId)) return ops;

            // Distinct templates of this player's non-king pawns, in the order they first appear
            // in state.Pawns.
            var used = new List<string>();
            foreach (var p in state.Pawns)
            {
                if (p.PlayerId != playerId || p.IsKing) continue;
                // Same split as TemplateOf: the text after the first underscore, or the whole id.
                string t = p.Id.Contains("_") ? p.Id.Substring(p.Id.IndexOf('_') + 1) : p.Id;
                if (!used.Contains(t)) used.Add(t);
            }

            // PLAY_MATCHES is emitted on every call, even when no pawns were used. Each ForParams
            // op gets its own copy of the template list.
            ops.Add(new QuestOp { Type = "PLAY_MATCHES", Kind = QuestOpKind.ForParams, Amount = 1, Params = new List<string>(used) });
            if (isWinner)
                ops.Add(new QuestOp { Type = "WIN_MATCHES", Kind = QuestOpKind.ForParams, Amount = 1, Params = new List<string>(used) });

            // Counts every dead non-king pawn of an enemy of this player, whoever killed it, as
            // one KILL_PAWNS total with no template.
            int enemyKills = state.Pawns.Count(p => state.AreEnemies(p.PlayerId, playerId) && !p.IsAlive && !p.IsKing);
            if (enemyKills > 0)
                ops.Add(new QuestOp { Type = "KILL_PAWNS", Kind = QuestOpKind.Single, Amount = enemyKills });

            // One USE_PAWN op per distinct template, with the template in Param.
            foreach (string u in used)
                ops.Add(new QuestOp { Type = "USE_PAWN", Kind = QuestOpKind.Single, Amount = 1, Param = u });

            if (ranked)
                ops.Add(new QuestOp { Type = "PLAY_RANKED", Kind = QuestOpKind.ForParams, Amount = 1, Params = new List<string>(used) });

            return ops;
        }
    }
}
