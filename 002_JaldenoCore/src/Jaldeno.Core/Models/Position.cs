using System;

namespace Jaldeno.Core.Models;

/// <summary>
/// Grid cell coordinates (value type: copies are independent, usable as a dictionary key)
/// </summary>
public struct Position : IEquatable<Position>
{
    public int X { get; set; }
    public int Y { get; set; }

    public Position(int x, int y)
    {
        X = x;
        Y = y;
    }

    /// <summary>Manhattan distance (same metric as Spell.Range / MinRange).</summary>
    public int DistanceTo(Position other) => Math.Abs(X - other.X) + Math.Abs(Y - other.Y);

    /// <summary>Chebyshev distance (diagonals count as 1).</summary>
    public int ChebyshevDistance(Position other) => Math.Max(Math.Abs(X - other.X), Math.Abs(Y - other.Y));

    public bool Equals(Position other) => X == other.X && Y == other.Y;
    public override bool Equals(object? obj) => obj is Position other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y);

    public static bool operator ==(Position a, Position b) => a.Equals(b);
    public static bool operator !=(Position a, Position b) => !a.Equals(b);
    public static Position operator +(Position a, Position b) => new(a.X + b.X, a.Y + b.Y);

    public override string ToString() => $"({X}, {Y})";
}
