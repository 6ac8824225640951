/*
 * Reads a small UTF-8 text file even while another process holds it open for writing or deletion.
 * Ordinary I/O failures return false, while an oversized file throws.
 */
using System.IO;
using System.Text;

namespace Lanvatix {
public static class ProbeFiles {
    public static bool TryRead(string path, out string text) {
        text = null;
        try {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                               FileShare.ReadWrite | FileShare.Delete)) {
                // The size check runs before reading, and its exception is rethrown rather than
                // reported as false.
                if (stream.Length > 4096) throw new InvalidDataException("QA request is too large.");
                // Detects a byte order mark, if one is present, and otherwise decodes the file as
                // UTF-8.
                using (var reader = new StreamReader(stream, Encoding.UTF8, true)) text = reader.ReadToEnd();
            }
            return true;
        } catch (InvalidDataException) {
            throw;
        } catch (IOException) {
            return false;
        }
    }
}
}
