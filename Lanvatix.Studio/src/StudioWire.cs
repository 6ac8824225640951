/*
 * Gzip helpers for wire payloads: Compress uses the fastest level, and Expand limits decompressed
 * output to 1 MiB, matching Receive's raw message limit.
 */
using System.IO;
using System.IO.Compression;

namespace Lanvatix.Studio
{
    public static class StudioWire
    {
        public static byte[] Compress(byte[] bytes)
        {
            using (var output = new MemoryStream())
            {
                // leaveOpen keeps output usable after disposing gzip, which writes the final block
                // before ToArray.
                using (var gzip = new GZipStream(output, CompressionLevel.Fastest, true))
                    gzip.Write(bytes, 0, bytes.Length);
                return output.ToArray();
            }
        }

        public static byte[] Expand(byte[] bytes)
        {
            using (var input = new MemoryStream(bytes))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                var buffer = new byte[8 * 1024];
                int count;
                while ((count = gzip.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked before writing, so output never exceeds 1 MiB.
                    if (output.Length + count > 1024L * 1024L)
                        throw new IOException("Snapshot exceeds limit");
                    output.Write(buffer, 0, count);
                }
                return output.ToArray();
            }
        }
    }
}
