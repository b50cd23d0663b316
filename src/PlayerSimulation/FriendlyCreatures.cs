/*
 * Counts a character as friendly when it exists, is not a player and is in the Players faction.
 */
#nullable disable
namespace TooManyLags.PlayerSimulation;

internal static class FriendlyCreatures
{
    internal static bool IsFriendly(Character actor)
        => actor && !actor.IsPlayer() && actor.GetFaction() == Character.Faction.Players;
}
