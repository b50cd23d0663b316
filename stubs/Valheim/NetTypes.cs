// Stand-in for Valheim's small network value types: Vector2s, SimulationDistance and the stable string hash (only what TooManyLags uses).
using System;

public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(short x, short y) { this.x = x; this.y = y; }

    public bool Equals(Vector2s other) { return x == other.x && y == other.y; }

    public override bool Equals(object obj) { return obj is Vector2s other && Equals(other); }

    public override int GetHashCode() { return (x << 16) ^ (ushort)y; }

    public override string ToString() { return x + "," + y; }
}

// How many zones around a center sector a search covers: `area` rings go to the near list,
// the next `distantArea` rings to the distant list (or to the near list when includeDistant is set and no distant list is given).
public struct SimulationDistance
{
    public int m_area;
    public int m_distantArea;
    public bool m_includeDistant;

    public SimulationDistance(int area, int distantArea, bool includeDistant)
    {
        m_area = area;
        m_distantArea = distantArea;
        m_includeDistant = includeDistant;
    }
}

public static class StringExtensionMethods
{
    // Deterministic across processes and runs (string.GetHashCode is randomized per process).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int num = 5381;
            int num2 = num;
            for (int i = 0; i < str.Length; i += 2)
            {
                num = ((num << 5) + num) ^ str[i];
                if (i + 1 < str.Length) num2 = ((num2 << 5) + num2) ^ str[i + 1];
            }
            return num + num2 * 1566083941;
        }
    }
}
