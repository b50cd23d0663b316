// Stand-in for FiresGhettoNetworking: CompressionPolicy (Brotli-compresses outgoing packets of 512 bytes or more).
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace FiresGhettoNetworkMod
{
    internal sealed class CompressionPolicy
    {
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
    }
}
