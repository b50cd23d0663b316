// Stand-in for FiresGhettoNetworking: CompressionPolicy (Brotli-compresses outgoing packets of 512 bytes or more) and the
// socket transport that sends packets through it and inflates them on arrival (both ends run the mod).
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace FiresGhettoNetworkMod
{
    internal sealed class CompressionPolicy
    {
        // First int of a compressed packet, where a plain one carries its RPC method hash.
        private static readonly int s_compressedHash = "OBBERIO_Compressed".GetStableHashCode();
        private static readonly CompressionPolicy s_policy = new CompressionPolicy();

        // Compressed bytes, or false when the packet is below the threshold or would not shrink.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryCompress(byte[] packet, out byte[] compressed)
        {
            compressed = null;
            if (packet == null || packet.Length < 512) return false;
            MemoryStream output = new MemoryStream();
            using (BrotliStream brotli = new BrotliStream(output, CompressionLevel.Fastest, true))
                brotli.Write(packet, 0, packet.Length);
            if (output.Length >= packet.Length) return false;
            compressed = output.ToArray();
            return true;
        }

        [HarmonyPatch(typeof(ZSocket), nameof(ZSocket.Send))]
        internal static class SendPatch
        {
            private static void Prefix(ref ZPackage pkg)
            {
                if (!s_policy.TryCompress(pkg.GetArray(), out byte[] compressed)) return;
                pkg = new ZPackage();
                pkg.Write(s_compressedHash);
                pkg.Write(compressed);
            }
        }

        [HarmonyPatch(typeof(ZSocket), nameof(ZSocket.Recv))]
        internal static class RecvPatch
        {
            private static void Postfix(ref ZPackage __result)
            {
                if (__result == null || __result.Size() < 8 || BitConverter.ToInt32(__result.GetArray(), 0) != s_compressedHash) return;
                __result.ReadInt();
                MemoryStream output = new MemoryStream();
                using (BrotliStream brotli = new BrotliStream(new MemoryStream(__result.ReadByteArray()), CompressionMode.Decompress))
                    brotli.CopyTo(output);
                __result = new ZPackage(output.ToArray());
            }
        }
    }
}
