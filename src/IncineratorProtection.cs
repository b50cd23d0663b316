/*
 * Refuses inventory requests to an incinerator's container while the incinerator is in use,
 * answering the sender with a false response RPC. The private isInUse flag is read through a
 * reader bound once; if binding fails, Supported is false and Busy reports false.
 */
using System;
using System.Reflection;
using System.Security;

namespace TooManyLags
{
    internal static class IncineratorProtection
    {
        private static readonly Func<Incinerator,bool> read = Bind();
        internal static bool Supported { get { return read != null; } }
        internal static bool Active = false;
        internal static Func<ZNetPeer,bool> Client = null;
        private static Func<Incinerator,bool> Bind()
        {
            try { return FieldReader.Create<Incinerator,bool>(typeof(Incinerator).GetField("isInUse", BindingFlags.Instance|BindingFlags.NonPublic)); }
            catch (Exception) { return null; }
        }
        internal static bool Busy(Incinerator station) { return station && read != null && read(station); }
        internal static bool Allow(Container inventory, long sender, string response)
        {
            if (!Active || !inventory) return true;
            ZNetView view = inventory.m_rootObjectOverride ? inventory.m_rootObjectOverride : inventory.GetComponentInParent<ZNetView>(true);
            // Only the owning peer decides, and requests from the owner itself pass.
            if (!view || !view.IsValid() || !view.IsOwner() || sender == view.GetZDO().GetOwner()) return true;
            Incinerator station = view.GetComponent<Incinerator>();
            // Containers other than this incinerator's own container pass.
            if (!station || station.m_container != inventory || !Busy(station)) return true;
            view.InvokeRPC(sender, response, false); return false;
        }
    }
}
