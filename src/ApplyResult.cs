/*
 * Outcome codes for applying a change; Applied is an alias sharing Done's value.
 */
using HarmonyLib;
using UnityEngine;

namespace TooManyLags
{
    internal enum ApplyResult { Done, Pending, Dropped, Applied = Done }
}
