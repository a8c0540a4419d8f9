/*
 * Builds a MatchReport by replaying a game. Start resets the report from the initial GameState and
 * stores the opening snapshot; Record is then called once per TurnResult. Record folds each event
 * into per-pawn champion counters and timeline moments, refreshes level, alive flag and skin from
 * the new state, and appends a snapshot. Every counter and moment resolves pawns through the two
 * Touch overloads, which return an existing champion entry or create one. A per-turn set of killed
 * ids is shared by Record, RecordDuel and Kill, so a death reported by several events counts once.
 * Start must run first, because Touch's id-based fallback reads Report.PlayerIds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic
{
    /// <summary>Accumulates the match report over a replay. Not thread-safe; build one per timeline.</summary>
    public class MatchReportBuilder
    {
        public MatchReport Report { get; } = new MatchReport();

        public void Start(GameState initial)
        {
            // Identity fields are overwritten and the three lists cleared, so a reused builder
            // starts empty; the initial snapshot becomes index 0 of Snapshots.
            Report.GameId = initial.GameId;
            Report.Map = initial.Map;
            Report.PlayerIds = initial.Players.Select(p => p.Id).ToList();
            // ToDictionary throws if two players share an id; a null name is stored as an empty
            // string.
            Report.PlayerNames = initial.Players.ToDictionary(p => p.Id, p => p.Name ?? string.Empty);
            Report.Snapshots.Clear();
            Report.Moments.Clear();
            Report.Champions.Clear();
            Report.Snapshots.Add(Snapshot(initial));
            // Champions carry their skin from the start.
            foreach (var p in initial.Pawns) Touch(p);
        }

        public void Record(TurnResult result)
        {
            var state = result.NewState;
            int turn = state.TurnNumber;
            // Holds the pawns already counted dead in this turn only. The first event in list
            // order that reports a death decides its killer and detail, and later duel, damage or
            // death events for the same pawn are skipped.
            var killedThisTurn = new HashSet<string>();
            foreach (var ev in result.Events)
            {
                switch (ev)
                {
                    case DuelEvent duel:
                        RecordDuel(duel, turn, killedThisTurn);
                        break;

                    // Non-lethal damage matches no case and is ignored.
                    case DamageEvent dmg when dmg.Killed:
                        if (!killedThisTurn.Contains(dmg.TargetPawnId))
                            Kill(turn, dmg.SourcePawnId, dmg.TargetPawnId, dmg.SourceSpellId, null, killedThisTurn, state);
                        break;

                    case DeathEvent death:
                        if (!killedThisTurn.Contains(death.PawnId))
                        {
                            if (death.IsPredatorMarkKill)
                            {
                                var victim = Touch(state, death.PawnId);
                                // The killer credited is the first pawn in state.Pawns, alive or
                                // not, whose template is "joel" and whose owner differs from the
                                // victim's. If there is none, the killer id is null and Kill
                                // records a Death moment.
                                var joel = state.Pawns.FirstOrDefault(p => TemplateOf(p) == "joel" && p.PlayerId != victim.PlayerId);
                                Kill(turn, joel?.Id, death.PawnId, "mark", death.DeathPosition, killedThisTurn, state);
                            }
                            else
                            {
                                // Deaths with no killer get their end-of-turn spell id as the
                                // detail, or "aura" when that id is empty.
                                Kill(turn, null, death.PawnId,
                                    string.IsNullOrEmpty(death.EndOfTurnSpellId) ? "aura" : death.EndOfTurnSpellId,
                                    death.DeathPosition, killedThisTurn, state);
                            }
                        }
                        break;

                    case EnergyCollectedEvent orb:
                        // Energy is credited to the collecting pawn's champion entry; events
                        // without a pawn id add nothing.
                        if (!string.IsNullOrEmpty(orb.PawnId)) Touch(state, orb.PawnId).Energy += orb.Amount;
                        break;

                    case EnergyIncomeEvent income:
                        if (!string.IsNullOrEmpty(income.PawnId)) Touch(state, income.PawnId).Energy += income.Amount;
                        break;

                    case SpellCastEvent cast:
                        Touch(state, cast.CasterId).Spells++;
                        break;

                    case EvolveEvent evolve:
                        Touch(state, evolve.PawnId).Evolves++;
                        // The evolving pawn is the actor, and the new evolution level is stored as
                        // an int in Level.
                        Report.Moments.Add(Moment(turn, MatchMomentKind.Evolve, state, evolve.PawnId, null, null, (int)evolve.NewLevel));
                        break;

                    case ResurrectEvent revive:
                        Touch(state, revive.RevivedPawnId).Revived++;
                        // The king is the actor and the revived pawn the target; Moment takes no
                        // position, so At is set afterwards.
                        var reviveMoment = Moment(turn, MatchMomentKind.Revive, state, revive.KingId, revive.RevivedPawnId, null, 0);
                        reviveMoment.At = revive.SpawnPosition;
                        Report.Moments.Add(reviveMoment);
                        break;

                    case DisplacementEvent disp:
                        // Every displacement is logged as a Hook moment placed at the destination
                        // tile.
                        var hookMoment = Moment(turn, MatchMomentKind.Hook, state, disp.CasterId, disp.TargetPawnId, disp.SpellId, 0);
                        hookMoment.At = disp.To;
                        Report.Moments.Add(hookMoment);
                        break;

                    case SwapEvent swap:
                        Report.Moments.Add(Moment(turn, MatchMomentKind.Swap, state, swap.CasterId, swap.TargetPawnId, swap.SpellId, 0));
                        break;

                    case SummonEvent summon:
                        var summonMoment = Moment(turn, MatchMomentKind.Summon, state, summon.CasterId, summon.SummonPawnId, summon.SpellId, 0);
                        summonMoment.At = summon.SpawnPosition;
                        Report.Moments.Add(summonMoment);
                        break;

                    case SummonMoveEvent move:
                        var resummonMoment = Moment(turn, MatchMomentKind.Resummon, state, move.CasterId, move.SummonPawnId, move.SpellId, 0);
                        resummonMoment.At = move.To;
                        Report.Moments.Add(resummonMoment);
                        break;
                }
            }
            // Pawns in the new state have their level and alive flag overwritten. The skin changes
            // only when non-empty, so an earlier skin survives an empty one, and pawns missing
            // from the state keep their last values.
            foreach (var p in state.Pawns)
            {
                var c = Touch(p);
                c.Level = (int)p.Level;
                c.Alive = p.IsAlive;
                if (!string.IsNullOrEmpty(p.SkinId)) c.SkinId = p.SkinId;
            }
            // One snapshot per Record, so Snapshots.Count is one more than the number of Record
            // calls. Winner and draw are overwritten every turn, so the last recorded state
            // decides them.
            Report.Snapshots.Add(Snapshot(state));
            Report.WinnerId = state.WinnerId;
            Report.IsDraw = state.IsDraw;
        }

        private void RecordDuel(DuelEvent duel, int turn, HashSet<string> killedThisTurn)
        {
            var participants = duel.Participants;
            if (participants == null || participants.Count == 0)
            {
                // Reports serialized before Participants existed: reconstruct the two fight pawns.
                participants = new List<DuelParticipant>();
                foreach (var id in new[] { duel.Pawn1Id, duel.Pawn2Id })
                {
                    if (string.IsNullOrEmpty(id)) continue;
                    // In the fallback, a pawn wins only if its id equals WinnerId. Example:
                    // Pawn1Id "a_x" is the winner and BothDied is false, so "a_x" survives and
                    // Pawn2Id "b_y" dies. If WinnerId matches neither id, both are marked dead.
                    bool won = id == duel.WinnerId;
                    participants.Add(new DuelParticipant
                    {
                        PawnId = id,
                        IsWinner = won,
                        Died = duel.BothDied || !won,
                        Score = id == duel.Pawn1Id ? duel.Pawn1Score : duel.Pawn2Score,
                    });
                }
            }
            var winners = participants.Where(p => p.IsWinner).ToList();
            foreach (var p in participants)
            {
                // With a null state, Touch resolves only from existing entries or from the id
                // itself; it returns null just for an empty id.
                var c = Touch(null, p.PawnId);
                if (c == null) continue;
                if (p.IsWinner) c.DuelsWon++; else c.DuelsLost++;
            }
            foreach (var p in participants)
            {
                if (!p.Died || killedThisTurn.Contains(p.PawnId)) continue;
                // The killer is the first winner other than the victim. If there is no such
                // winner, for example when the only winner is the victim, Kill logs a Death
                // moment. Adjacent duels get the detail "duel_forced".
                var killer = winners.FirstOrDefault(w => w.PawnId != p.PawnId);
                Kill(turn, killer?.PawnId, p.PawnId, duel.IsAdjacentDuel ? "duel_forced" : "duel",
                    duel.Position, killedThisTurn, null);
            }
        }

        private void Kill(int turn, string killerId, string victimId, string detail, Position? at, HashSet<string> killedThisTurn, GameState state)
        {
            // The victim is added to the set before the killer is resolved. A non-empty killer id
            // always resolves, creating an entry if needed, so the moment is a Kill exactly when
            // killerId is non-empty.
            var victim = Touch(state, victimId);
            if (victim == null) return;
            victim.Deaths++;
            killedThisTurn.Add(victimId);
            var killer = string.IsNullOrEmpty(killerId) ? null : Touch(state, killerId);
            if (killer != null) killer.Kills++;
            var moment = Moment(turn, killer != null ? MatchMomentKind.Kill : MatchMomentKind.Death,
                state, killerId, victimId, detail, 0);
            moment.At = at;
            Report.Moments.Add(moment);
        }

        private MatchMoment Moment(int turn, MatchMomentKind kind, GameState state, string actorId, string targetId, string detail, int level)
        {
            // Resolving actor and target creates champion entries as a side effect. The moment
            // copies their template and player, and callers set At themselves.
            var actor = string.IsNullOrEmpty(actorId) ? null : Touch(state, actorId);
            var target = string.IsNullOrEmpty(targetId) ? null : Touch(state, targetId);
            return new MatchMoment
            {
                Turn = turn, Kind = kind,
                ActorId = actor?.PawnId, ActorTemplate = actor?.Template, ActorPlayerId = actor?.PlayerId,
                TargetId = target?.PawnId, TargetTemplate = target?.Template, TargetPlayerId = target?.PlayerId,
                Detail = detail, Level = level,
            };
        }

        /// <summary>Creates the champion entry on first sight.</summary>
        private MatchChampionStats Touch(Pawn p)
        {
            // Template, player and the king, summon and shadow flags are fixed when the entry is
            // created; later calls return the entry unchanged, so only Record's refresh loop
            // updates level, alive and skin.
            var c = Report.FindChampion(p.Id);
            if (c == null)
            {
                c = new MatchChampionStats
                {
                    PawnId = p.Id, Template = TemplateOf(p), PlayerId = p.PlayerId,
                    IsKing = p.IsKing, IsSummon = p.IsSummon, IsShadow = p.IsShadow,
                    SkinId = p.SkinId ?? string.Empty, Level = (int)p.Level, Alive = p.IsAlive,
                };
                Report.Champions.Add(c);
            }
            return c;
        }

        /// <summary>For ids that outlive their pawn (effect kills): resolve from the state, else
        /// fall back to id-derived info.</summary>
        private MatchChampionStats Touch(GameState state, string pawnId)
        {
            if (string.IsNullOrEmpty(pawnId)) return null;
            // Lookup order: the existing entry, then the pawn in the given state, then a record
            // built from the id, with only PawnId, Template and PlayerId set.
            var c = Report.FindChampion(pawnId);
            if (c != null) return c;
            var pawn = state != null ? state.Pawns.FirstOrDefault(p => p.Id == pawnId) : null;
            if (pawn != null) return Touch(pawn);
            // The trailing underscore avoids prefix collisions. With players "p1" and "p10", the
            // pawn "p10_kyria" does not start with "p1_", so it maps to "p10". If no player
            // matches, PlayerId is empty.
            var playerId = Report.PlayerIds.FirstOrDefault(id => pawnId.StartsWith(id + "_", StringComparison.Ordinal));
            c = new MatchChampionStats { PawnId = pawnId, Template = TemplateFromId(pawnId, playerId), PlayerId = playerId ?? string.Empty };
            Report.Champions.Add(c);
            return c;
        }

        /// <summary>Pawn ids are "{playerId}_{templateId}".</summary>
        public static string TemplateOf(Pawn p) => TemplateFromId(p.Id, p.PlayerId);

        public static string TemplateFromId(string pawnId, string playerId)
        {
            // Example: player "team_a" and pawn "team_a_joel" give "joel". Without a known player,
            // the text after the first underscore is used, giving "a_joel"; an id with no
            // underscore is returned whole.
            if (!string.IsNullOrEmpty(playerId) && pawnId.StartsWith(playerId + "_", StringComparison.Ordinal))
                return pawnId.Substring(playerId.Length + 1);
            int i = pawnId.IndexOf('_');
            return i >= 0 ? pawnId.Substring(i + 1) : pawnId;
        }

        private static MatchTurnSnapshot Snapshot(GameState s)
        {
            var snap = new MatchTurnSnapshot { Turn = s.TurnNumber };
            // Energy is stored per player id. Mobility is the base value plus the bonus, and
            // WinsAllDuels is set when any status effect is of that type.
            foreach (var player in s.Players) snap.Energy[player.Id] = player.Energy;
            foreach (var p in s.Pawns)
            {
                var rp = new MatchReportPawn
                {
                    Id = p.Id, Template = TemplateOf(p), PlayerId = p.PlayerId, Level = (int)p.Level,
                    IsAlive = p.IsAlive, X = p.Position.X, Y = p.Position.Y,
                    IsKing = p.IsKing, IsSummon = p.IsSummon, IsShadow = p.IsShadow,
                    SkinId = p.SkinId ?? string.Empty, DuelScore = p.DuelScore,
                    Mobility = p.Mobility + p.MobilityBonus,
                    WinsAllDuels = p.StatusEffects != null && p.StatusEffects.Any(e => e.Type == StatusEffectType.WinAllDuels),
                };
                // Unlocked compares each spell's required level with the pawn's level at snapshot
                // time; a pawn whose spell list is null gets no spells.
                if (p.Spells != null)
                    foreach (var spell in p.Spells)
                        rp.Spells.Add(new MatchReportSpell
                        {
                            Id = spell.Id, Type = spell.Type,
                            Unlocked = spell.RequiredLevel <= p.Level,
                            Range = spell.Range, AreaWidth = spell.AreaWidth, AreaHeight = spell.AreaHeight,
                            Shape = spell.Shape, NoDamage = spell.NoDamage, IsPassive = spell.IsPassive,
                            CasterMovesToTarget = spell.CasterMovesToTarget,
                        });
                snap.Pawns.Add(rp);
            }
            return snap;
        }
    }
}
