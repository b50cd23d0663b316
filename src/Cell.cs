using System;
namespace TooManyLags {
  // Immutable authority-cell coordinate.
  // X/Z are indexes: floor((x + 32) * subdivisions / 64) over 64-unit sectors.
  // Equality and hashing derive from the coordinate.
  internal struct Cell : IEquatable<Cell> {
    internal int X, Z;
    internal Cell(int x, int z) { X = x; Z = z; }
    // The short overload uses the default 8-unit cell size.
    internal static bool At(float x, float z, out Cell cell) { return At(x, z, 8f, out cell); }
    internal static bool At(float x, float z, float size, out Cell cell) {
      cell = default(Cell); int subdivisions = Subdivisions(size);
      if (subdivisions == 0 || float.IsNaN(x) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(z)) return false;
      // Cell edges lie at X*64/subdivisions - 32.
      double scale = subdivisions / 64.0; double cellX = Math.Floor((x + 32.0) * scale), cellZ = Math.Floor((z + 32.0) * scale);
      // Accepts only 256 sectors on each side of the origin, so the int casts below cannot
      // overflow.
      int limit = 256 * subdivisions; if (cellX < -limit || cellX >= limit || cellZ < -limit || cellZ >= limit) return false;
      cell = new Cell((int)cellX, (int)cellZ); return true;
    }
    /// <summary>
    /// Sizes must equal these float literals exactly; any other size gives 0, so At rejects the
    /// point.
    /// </summary>
    internal static int Subdivisions(float size) { return size == 4f ? 16 : size == 6.4f ? 10 : size == 8f ? 8 : size == 16f ? 4 : 0; }
    internal static double Edge(int coordinate, int subdivisions) { return coordinate * 64.0 / subdivisions - 32.0; }
    internal static Cell Zone(Cell fine, float size) {
      if (size == 6.4f) // ten fine cells per zone, floored toward negative infinity.
        return new Cell(Floor10(fine.X), Floor10(fine.Z));
      // An arithmetic shift floors negatives too (-1 >> 3 is -1), so each zone is one 64-unit
      // sector.
      int shift = size == 4f ? 4 : size == 16f ? 2 : 3;
      return new Cell(fine.X >> shift, fine.Z >> shift);
    }
    /// <summary>
    /// -10 gives -1 and -11 gives -2, as a true floor would.
    /// </summary>
    private static int Floor10(int value) { return value < 0 ? (value + 1) / 10 - 1 : value / 10; }
    public bool Equals(Cell other) { return X == other.X && Z == other.Z; }
    public override bool Equals(object other) { return other is Cell && Equals((Cell)other); }
    public override int GetHashCode() { return X * 397 ^ Z; }
  }
}
