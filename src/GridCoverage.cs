namespace TooManyLags {
  // Base footprint of a player's covered cells. PlusNineteenSixtyFive is the plain
  // one-cell-radius shape (the same value as Square3x3) that 4-metre cells reject.
  internal enum GridCoveragePattern { Square3x3, Rounded5x5, Rounded7x7, PlusNineteenSixtyFive = Square3x3 }

  // Directional field tiers: Inner (red), Forward (orange row ahead), Outer (yellow).
  internal enum FieldTier { Inner, Forward, Outer }
}
