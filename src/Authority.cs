/*
 * Abstract per-object authority record: cell, managed and removed flags, owner bookkeeping, and
 * abstract owner read and apply hooks.
 */
namespace TooManyLags {
  // Stable identity plus current owner, managed mark, and apply.
  internal abstract class AuthorityNode {
    internal Cell Cell; internal bool Managed, Removed; internal long ManagedOwner, ConfirmedFieldOwner;
    internal AuthorityWorld.ObjectBucket IndexedBucket; internal float NotBefore; internal bool WaitingForFieldTimer;
    internal abstract long CurrentOwner { get; }
    internal abstract ApplyResult Apply(long target);
    /// <summary>
    /// True only when managed and both owners equal fieldOwner.
    /// </summary>
    internal virtual bool CanRemember(long fieldOwner) { return Managed && ManagedOwner == fieldOwner && CurrentOwner == fieldOwner; }
  }
}
