/*
 * Diagnostic hooks for bridge operations, with empty bodies.
 */
using System.Diagnostics;

namespace TooManyLags
{
    internal sealed class MobBridgeCost
    {
        internal MobBridgeCost(ZDOID id, string operation)
        {
        }

        /// <summary>
        /// Because of Conditional, calls to these methods, and the evaluation of their arguments,
        /// are dropped unless TML_BRIDGE_DIAGNOSTICS is defined where the caller is compiled.
        /// </summary>
        [Conditional("TML_BRIDGE_DIAGNOSTICS")]
        internal void Mark(string phase)
        {
        }

        [Conditional("TML_BRIDGE_DIAGNOSTICS")]
        internal void Count(string name, int value)
        {
        }

        [Conditional("TML_BRIDGE_DIAGNOSTICS")]
        internal void Finish()
        {
        }

        [Conditional("TML_BRIDGE_DIAGNOSTICS")]
        internal static void Record(string line)
        {
        }

        [Conditional("TML_BRIDGE_DIAGNOSTICS")]
        internal static void Flush()
        {
        }

    }
}
