/*
 * Validates a puzzle's starting setup against a roster of pawn models and returns a list of issues
 * instead of throwing. Check first builds a map from each summoned pawn id to the roster pawn
 * whose spell summons it. It then checks each team for repeated champions, for summons with no
 * living owner at the needed level, and for summon counts above the owner's cap. Last, it checks
 * bomb marks for a wrong owner, an off-board tile and duplicates. A spell counts as unlocked when
 * its RequiredLevel is at or below a pawn's level. BuildBombMarks separately turns mark data into
 * BombMark objects keyed by team, owner and slot index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic
{
    /// <summary>
    /// One reported setup problem: which check failed, the team it belongs to, the pawn id involved
    /// and the board position it refers to.
    /// </summary>
    public class PuzzleSetupIssue
    {
        public PuzzleSetupIssueCode Code;
        public bool PlayerTeam;
        public string PawnId;
        public Position Position;
    }

    public static class PuzzleSetupRules
    {
        /// <summary>
        /// Returns an empty list, not null, when the puzzle or roster is missing. Issues come in
        /// order: player team, then enemy team, then bomb marks.
        /// </summary>
        public static List<PuzzleSetupIssue> Check(PuzzleData p, IReadOnlyDictionary<string, Pawn> roster)
        {
            var issues = new List<PuzzleSetupIssue>();
            if (p == null || roster == null)
            {
                return issues;
            }

            // Built once and shared by both team checks, so a summon's owner and unlock level are
            // looked up in the roster as a whole, not per team.
            var summons = SummonOwners(roster);
            CheckTeam(p.PlayerPawns, true, roster, summons, issues);
            CheckTeam(p.EnemyPawns, false, roster, summons, issues);
            CheckBombMarks(p, roster, issues);
            return issues;
        }

        /// <summary>
        /// Any id not in the summon map is treated as a champion and may appear only once per team;
        /// the same champion on both teams is allowed. Slots with a null or empty id are skipped.
        /// </summary>
        private static void CheckTeam(List<PuzzlePawnData> team,
            bool playerTeam,
            IReadOnlyDictionary<string, Pawn> roster,
            Dictionary<string, (string OwnerId, EvolutionLevel MinLevel)> summons,
            List<PuzzleSetupIssue> issues)
        {
            if (team == null)
            {
                return;
            }

            var championsSeen = new HashSet<string>();
            // Each summon id is judged only at its first slot, so three over-cap copies yield one
            // TooManySummons issue, placed at the first copy's position.
            var summonsChecked = new HashSet<string>();
            foreach (PuzzlePawnData slot in team)
            {
                if (slot == null || string.IsNullOrEmpty(slot.PawnId))
                {
                    continue;
                }

                if (!summons.TryGetValue(slot.PawnId, out (string OwnerId, EvolutionLevel MinLevel) summon))
                {
                    if (!championsSeen.Add(slot.PawnId))
                    {
                        issues.Add(new PuzzleSetupIssue
                        {
                            Code = PuzzleSetupIssueCode.DuplicateChampion,
                            PlayerTeam = playerTeam,
                            PawnId = slot.PawnId,
                            Position = slot.Position
                        });
                    }

                    continue;
                }

                if (!summonsChecked.Add(slot.PawnId))
                {
                    continue;
                }

                // The owner must be on the same team, must not start dead, and must be at least
                // the level at which its summon spell unlocks.
                PuzzlePawnData owner = FindLivingOwner(team, summon.OwnerId, summon.MinLevel);
                if (owner == null)
                {
                    issues.Add(new PuzzleSetupIssue
                    {
                        Code = PuzzleSetupIssueCode.SummonWithoutOwner,
                        PlayerTeam = playerTeam,
                        PawnId = slot.PawnId,
                        Position = slot.Position
                    });
                    continue;
                }

                // Counts every slot holding this id across the team. For example, two copies under
                // an owner that has unlocked a GrantsExtraSummon spell are within the cap of 2,
                // while three copies raise an issue.
                int count = team.Count(x => x != null && x.PawnId == slot.PawnId);
                // If the owner's id is absent from the roster, ownerModel stays null and
                // MaxSummons gives a cap of 1.
                roster.TryGetValue(owner.PawnId, out Pawn ownerModel);
                if (count > MaxSummons(ownerModel, owner.Level))
                {
                    issues.Add(new PuzzleSetupIssue
                    {
                        Code = PuzzleSetupIssueCode.TooManySummons,
                        PlayerTeam = playerTeam,
                        PawnId = slot.PawnId,
                        Position = slot.Position
                    });
                }
            }
        }

        /// <summary>
        /// Returns the first qualifying slot in team order, or null if no slot qualifies.
        /// </summary>
        private static PuzzlePawnData FindLivingOwner(List<PuzzlePawnData> team,
            string ownerId, EvolutionLevel minLevel)
        {
            foreach (PuzzlePawnData slot in team)
            {
                if (slot != null && slot.PawnId == ownerId && !slot.StartsDead
                    && slot.Level >= minLevel)
                {
                    return slot;
                }
            }
            return null;
        }

        // Summon pawn -> (owning pawn, level that spell unlocks).
        public static Dictionary<string, (string OwnerId, EvolutionLevel MinLevel)> SummonOwners(
            IReadOnlyDictionary<string, Pawn> roster)
        {
            var owners = new Dictionary<string, (string OwnerId, EvolutionLevel MinLevel)>();
            foreach (KeyValuePair<string, Pawn> kv in roster)
            {
                List<Spell> spells = kv.Value?.Spells;
                if (spells == null)
                {
                    continue;
                }

                foreach (Spell spell in spells)
                {
                    if (spell == null || string.IsNullOrEmpty(spell.SummonPawnId))
                    {
                        continue;
                    }

                    // When several spells summon the same pawn, the lowest RequiredLevel wins, and
                    // on a tie the first spell seen keeps the entry. For example, a level 3
                    // summoner found before a level 2 summoner is replaced by the level 2 one.
                    if (!owners.TryGetValue(spell.SummonPawnId, out var existing)
                        || existing.MinLevel > spell.RequiredLevel)
                    {
                        owners[spell.SummonPawnId] = (kv.Key, spell.RequiredLevel);
                    }
                }
            }
            return owners;
        }

        /// <summary>
        /// The cap is 2 when any unlocked spell has GrantsExtraSummon, otherwise 1, including when
        /// the model is null.
        /// </summary>
        public static int MaxSummons(Pawn ownerModel, EvolutionLevel ownerLevel)
            => HasUnlocked(ownerModel, ownerLevel, s => s.GrantsExtraSummon) ? 2 : 1;

        /// <summary>
        /// A null model or spell list, or a list with no unlocked match, gives false.
        /// </summary>
        private static bool HasUnlocked(Pawn model, EvolutionLevel level,
            Func<Spell, bool> match)
        {
            List<Spell> spells = model?.Spells;
            if (spells == null)
            {
                return false;
            }

            foreach (Spell spell in spells)
            {
                if (spell != null && spell.RequiredLevel <= level && match(spell))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool CanOwnBombMarks(Pawn model, EvolutionLevel level)
            => HasUnlocked(model, level, s => s.LeavesBombMark);

        /// <summary>
        /// Picks the first slot in team order that is alive, has a non-empty id present in the
        /// roster, and has unlocked a bomb-mark spell. Returns null if no slot qualifies or if
        /// either input is null.
        /// </summary>
        public static PuzzlePawnData FindBombMarkOwner(List<PuzzlePawnData> team,
            IReadOnlyDictionary<string, Pawn> roster)
        {
            if (team == null || roster == null)
            {
                return null;
            }

            foreach (PuzzlePawnData slot in team)
            {
                if (slot == null || slot.StartsDead || string.IsNullOrEmpty(slot.PawnId))
                {
                    continue;
                }
                if (roster.TryGetValue(slot.PawnId, out Pawn model)
                    && CanOwnBombMarks(model, slot.Level))
                {
                    return slot;
                }
            }
            return null;
        }

        /// <summary>
        /// A single mark can raise up to three issues, since each check runs regardless of the
        /// others.
        /// </summary>
        private static void CheckBombMarks(PuzzleData p, IReadOnlyDictionary<string, Pawn> roster,
            List<PuzzleSetupIssue> issues)
        {
            if (p.BombMarks == null || p.BombMarks.Count == 0)
            {
                return;
            }

            var positions = new HashSet<(bool, Position)>();
            foreach (PuzzleBombMarkData mark in p.BombMarks)
            {
                if (mark == null)
                {
                    continue;
                }

                bool playerTeam = mark.IsPlayerTeam();
                // A mark is accepted only if its OwnerPawnId equals the first eligible owner on
                // its team. A second eligible pawn listed later cannot own marks.
                PuzzlePawnData owner = FindBombMarkOwner(
                    playerTeam ? p.PlayerPawns : p.EnemyPawns, roster);
                if (owner == null || owner.PawnId != mark.OwnerPawnId)
                {
                    issues.Add(new PuzzleSetupIssue
                    {
                        Code = PuzzleSetupIssueCode.BombMarkWithoutOwner,
                        PlayerTeam = playerTeam,
                        PawnId = mark.OwnerPawnId,
                        Position = mark.Position
                    });
                }

                if (!IsFloor(p, mark.Position))
                {
                    issues.Add(new PuzzleSetupIssue
                    {
                        Code = PuzzleSetupIssueCode.BombMarkOffBoard,
                        PlayerTeam = playerTeam,
                        PawnId = mark.OwnerPawnId,
                        Position = mark.Position
                    });
                }

                // Keyed by team and position, so both teams may mark the same tile. Every mark
                // after the first at a spot is reported.
                if (!positions.Add((playerTeam, mark.Position)))
                {
                    issues.Add(new PuzzleSetupIssue
                    {
                        Code = PuzzleSetupIssueCode.BombMarkDuplicate,
                        PlayerTeam = playerTeam,
                        PawnId = mark.OwnerPawnId,
                        Position = mark.Position
                    });
                }
            }
        }

        /// <summary>
        /// Tiles are read row by row: with a width of 5, position (2,3) maps to index 3*5+2=17. A
        /// position outside the grid, a missing tile list or a short tile list counts as not floor.
        /// Only Pillar tiles are excluded.
        /// </summary>
        private static bool IsFloor(PuzzleData p, Position pos)
        {
            if (pos.X < 0 || pos.Y < 0 || pos.X >= p.GridWidth || pos.Y >= p.GridHeight)
            {
                return false;
            }
            int index = pos.Y * p.GridWidth + pos.X;
            return p.Tiles != null && index < p.Tiles.Count
                   && p.Tiles[index] != TileType.Pillar;
        }

        /// <summary>
        /// Marks with an empty owner, or whose owner is not in that team's id list, are dropped
        /// without any report.
        /// </summary>
        public static List<BombMark> BuildBombMarks(IList<PuzzleBombMarkData> marks,
            IList<string> playerPawnIds, IList<string> enemyPawnIds)
        {
            var result = new List<BombMark>();
            if (marks == null)
            {
                return result;
            }

            foreach (PuzzleBombMarkData mark in marks)
            {
                if (mark == null || string.IsNullOrEmpty(mark.OwnerPawnId))
                {
                    continue;
                }

                bool playerTeam = mark.IsPlayerTeam();
                IList<string> ids = playerTeam ? playerPawnIds : enemyPawnIds;
                // The slot is the index of the first occurrence of the owner id, so a pawn listed
                // twice always maps to its earlier slot.
                int slot = ids == null ? -1 : ids.IndexOf(mark.OwnerPawnId);
                if (slot < 0)
                {
                    continue;
                }

                // For example, a player-team mark owned by "a" at index 1 gets the id
                // "player1_a_1", and an enemy-team mark uses "player2".
                string ownerId = $"{(playerTeam ? "player1" : "player2")}_{mark.OwnerPawnId}_{slot}";
                // Exact repeats of the same owner id and position are skipped, leaving at most one
                // mark for each such pair.
                if (!result.Any(b => b.OwnerPawnId == ownerId && b.Position == mark.Position))
                {
                    result.Add(new BombMark { OwnerPawnId = ownerId, Position = mark.Position });
                }
            }

            return result;
        }
    }
}
