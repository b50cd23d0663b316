/*
 * Keeps the highest state reported for the latest owner and revision pair.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags.GridHandoffs
{
    internal struct RecipientRequirement
    {
        internal long Owner;
        internal uint Revision;
        internal uint State;

        internal bool Matches(long owner, uint revision)
        {
            return Owner != 0L && Owner == owner && Revision == revision;
        }

        internal void Include(long owner, uint revision, uint state)
        {
            // A different pair, or a stored owner of 0, replaces State; a repeated pair only
            // raises it, so 3 then 1 keeps 3.
            if (!Matches(owner, revision) || state > State) State = state;
            Owner = owner;
            Revision = revision;
        }
    }
}
