/*
 * Computes pawn movement and grid distances with breadth-first searches over the four orthogonal
 * neighbours in Offsets. GetMoveTiles merges the tiles GetReachableTiles can walk to with jumps
 * from GetBombMarkMoveTiles to the pawn's own bomb marks. GetBfsDistances floods outward from a
 * target, and FindBfsPath then walks downhill from a source along those distances.
 * GetLeapBfsDistances floods the same way using multi-tile hops. GameState.IsValidPosition bounds
 * every search, and an optional blocked set removes tiles from it.
 */
using System.Collections.Generic;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic
{
    public static class PathFinder
    {
        /// <summary>
        /// Orthogonal single steps, so every distance found in this class counts steps without
        /// diagonals.
        /// </summary>
        private static readonly Position[] Offsets = new[]
        {
            new Position(0, 1), new Position(0, -1), new Position(1, 0), new Position(-1, 0)
        };

        /// <summary>
        /// Returns every tile within maxSteps walking steps of origin, not counting origin itself.
        /// Blocked tiles are neither entered nor walked through.
        /// </summary>
        public static HashSet<Position> GetReachableTiles(GameState state, Position origin,
            int maxSteps, HashSet<Position> blocked = null)
        {
            // Tiles are marked as visited when enqueued, not when dequeued, so each tile is
            // recorded at its shortest distance and queued at most once.
            var visited = new HashSet<Position>();
            // A zero or negative budget yields an empty set rather than the origin.
            if (maxSteps <= 0) return visited;

            var queue = new Queue<(Position pos, int dist)>();
            queue.Enqueue((origin, 0));

            while (queue.Count > 0)
            {
                var (pos, dist) = queue.Dequeue();

                foreach (var offset in Offsets)
                {
                    var next = pos + offset;
                    if (next.Equals(origin) || visited.Contains(next)) continue;
                    if (!state.IsValidPosition(next)) continue;
                    if (blocked != null && blocked.Contains(next)) continue;

                    visited.Add(next);
                    // Tiles at the last step are still added but not expanded. For example, with
                    // maxSteps 1 only the four neighbours of origin are added, and nothing more is
                    // queued.
                    if (dist + 1 < maxSteps)
                        queue.Enqueue((next, dist + 1));
                }
            }

            return visited;
        }

        // Pawn move tiles including pseudo-moves to BombMarks.
        public static HashSet<Position> GetMoveTiles(GameState state, Pawn pawn,
            HashSet<Position> blocked = null)
        {
            // Bomb-mark tiles are added regardless of distance, so they may lie outside the pawn's
            // walking range.
            var tiles = GetReachableTiles(state, pawn.Position, pawn.EffectiveMobility, blocked);

            foreach (var pos in GetBombMarkMoveTiles(state, pawn))
            {
                if (blocked == null || !blocked.Contains(pos))
                    tiles.Add(pos);
            }

            return tiles;
        }

        // Returns BombMark positions a pawn can pseudo-move to.
        // Requires: bombmarks exist, pawn alive, not movement blocked,
        // and pawn has a spell with MovesToBombMarks = true.
        public static List<Position> GetBombMarkMoveTiles(GameState state, Pawn pawn)
        {
            var result = new List<Position>();
            if (state.BombMarks == null || state.BombMarks.Count == 0) return result;
            if (!pawn.IsAlive || pawn.IsMovementBlocked) return result;
            if (!pawn.HasAvailableSpell(s => s.MovesToBombMarks)) return result;

            foreach (var mark in state.BombMarks)
            {
                // Marks placed by other pawns are skipped.
                if (mark.OwnerPawnId != pawn.Id) continue; // only own marks
                if (mark.Position == pawn.Position) continue; // already there
                if (!state.IsValidPosition(mark.Position)) continue;
                // The list check keeps one entry per position when several marks share a tile.
                if (!result.Contains(mark.Position))
                    result.Add(mark.Position);
            }
            return result;
        }

        // Returns true if target is a BombMark-move tile for pawn
        public static bool IsBombMarkMove(GameState state, Pawn pawn, Position target)
        {
            // This early exit avoids building a list when the board has no marks;
            // GetBombMarkMoveTiles checks the same condition itself.
            if (state.BombMarks == null || state.BombMarks.Count == 0) return false;
            var tiles = GetBombMarkMoveTiles(state, pawn);
            return tiles.Contains(target);
        }

        /// <summary>
        /// Maps every tile reachable from target to its step count from it. The distances are
        /// symmetric, so a caller can read any tile's distance to target.
        /// </summary>
        public static Dictionary<Position, int> GetBfsDistances(GameState state, Position target,
            HashSet<Position> blocked = null)
        {
            var distances = new Dictionary<Position, int>();
            distances[target] = 0;
            var queue = new Queue<Position>();
            queue.Enqueue(target);

            while (queue.Count > 0)
            {
                var pos = queue.Dequeue();
                int nextDist = distances[pos] + 1;

                foreach (var offset in Offsets)
                {
                    var next = pos + offset;
                    if (distances.ContainsKey(next)) continue;
                    if (!state.IsValidPosition(next)) continue;
                    if (blocked != null && blocked.Contains(next)) continue;

                    distances[next] = nextDist;
                    queue.Enqueue(next);
                }
            }

            return distances;
        }

        /// <summary>
        /// Returns a shortest orthogonal path from source to target, including both ends, or null
        /// when the target cannot be reached. No blocked set is passed, so only board bounds
        /// constrain the route.
        /// </summary>
        public static List<Position> FindBfsPath(GameState state, Position source, Position target)
        {
            if (source == target) return new List<Position> { source };
            var distances = GetBfsDistances(state, target);
            if (!distances.ContainsKey(source)) return null;

            var path = new List<Position> { source };
            var current = source;

            while (current != target)
            {
                Position best = current;
                int bestDist = distances[current];
                foreach (var offset in Offsets)
                {
                    var next = current + offset;
                    // The strictly smaller test keeps the first offset that gives the lowest
                    // distance, so ties follow the order of Offsets.
                    if (distances.ContainsKey(next) && distances[next] < bestDist)
                    {
                        bestDist = distances[next];
                        best = next;
                    }
                }
                // Stops if no neighbour is closer, which prevents an endless loop.
                if (best == current) break;

                current = best;
                path.Add(current);
            }

            return path;
        }

        /// <summary>
        /// Builds an L-shaped path that finishes X before Y, without checking bounds. For example,
        /// (0,0) to (2,1) gives (0,0), (1,0), (2,0), (2,1).
        /// </summary>
        public static List<Position> BuildStraightPath(Position from, Position to)
        {
            var path = new List<Position> { from };
            var current = from;

            while (current.X != to.X)
            {
                current = new Position(current.X + (to.X > current.X ? 1 : -1), current.Y);
                path.Add(current);
            }
            while (current.Y != to.Y)
            {
                current = new Position(current.X, current.Y + (to.Y > current.Y ? 1 : -1));
                path.Add(current);
            }

            return path;
        }

        /// <summary>
        /// Counts hops from target, where each hop may land on any tile whose Manhattan distance
        /// lies between minRange and maxRange. Only landing tiles are checked against bounds and
        /// the blocked set.
        /// </summary>
        public static Dictionary<Position, int> GetLeapBfsDistances(
            GameState state,
            Position target,
            int minRange,
            int maxRange,
            HashSet<Position> blocked = null)
        {
            var distances = new Dictionary<Position, int>();
            distances[target] = 0;

            var queue = new Queue<Position>();
            queue.Enqueue(target);

            while (queue.Count > 0)
            {
                var pos = queue.Dequeue();
                int nextDist = distances[pos] + 1;

                // Enumerate all offsets within Manhattan distance [minRange, maxRange].
                for (int dx = -maxRange; dx <= maxRange; dx++)
                {
                    // The Y range shrinks as |dx| grows, tracing a diamond. With maxRange 2 this
                    // covers 13 offsets, and minRange 1 then removes the centre.
                    int remainY = maxRange - Math.Abs(dx);
                    for (int dy = -remainY; dy <= remainY; dy++)
                    {
                        int dist = Math.Abs(dx) + Math.Abs(dy);
                        if (dist < minRange) continue;

                        var next = new Position(pos.X + dx, pos.Y + dy);
                        if (distances.ContainsKey(next)) continue;
                        if (!state.IsValidPosition(next)) continue;
                        if (blocked != null && blocked.Contains(next)) continue;

                        distances[next] = nextDist;
                        queue.Enqueue(next);
                    }
                }
            }

            return distances;
        }
    }
}
