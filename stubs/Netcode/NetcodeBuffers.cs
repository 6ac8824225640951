// Stand-in for Unity Netcode's FastBufferWriter/FastBufferReader and NetworkDelivery, and Unity.Collections' Allocator.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    // Little-endian values; strings are a uint32 length then UTF-16 chars (1 byte each when oneByteChars).
    public sealed class FastBufferWriter : IDisposable
    {
        byte[] data; int position, length; readonly int maxSize;
        /// <summary>
        /// The allocator is ignored: data lives in a managed array and Dispose frees nothing,
        /// whereas Netcode allocates native memory with it that Dispose must release.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { data = new byte[size]; this.maxSize = Math.Max(size, maxSize); }
        public int Position => position;
        public int Length => length;
        public int Capacity => data.Length;
        public byte[] ToArray() => data.AsSpan(0, length).ToArray();
        public void Dispose() { }

        Span<byte> Take(int n)
        {
            if (position + n > data.Length)
            {
                if (position + n > maxSize) throw new OverflowException("Writing past the end of the buffer");
                Array.Resize(ref data, Math.Min(maxSize, Math.Max(position + n, data.Length * 2)));
            }
            var span = data.AsSpan(position, n); position += n; length = Math.Max(length, position); return span;
        }
        public void WriteValueSafe<T>(in T value) where T : unmanaged => MemoryMarshal.Write(Take(Unsafe.SizeOf<T>()), in value);
        /// <summary>
        /// The length prefix is written before room for the characters is claimed, so an overflow
        /// leaves the prefix written, whereas Netcode checks the whole size first and writes
        /// nothing.
        /// </summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            WriteValueSafe((uint)s.Length);
            if (!oneByteChars) { MemoryMarshal.AsBytes(s.AsSpan()).CopyTo(Take(s.Length * 2)); return; }
            var span = Take(s.Length); for (int i = 0; i < s.Length; i++) span[i] = (byte)s[i];
        }
        public void WriteValueSafe(byte[] array) { WriteValueSafe(array.Length); array.CopyTo(Take(array.Length)); }
    }

    // Reference semantics: a reader handed to a method advances the caller's position too, as Unity's does.
    public sealed class FastBufferReader : IDisposable
    {
        readonly byte[] data; readonly int offset, length; int position;
        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0) { data = buffer; this.offset = offset; this.length = length < 0 ? buffer.Length - offset : length; }
        public FastBufferReader(FastBufferWriter writer, Allocator allocator, int length = -1, int offset = 0) : this(writer.ToArray(), allocator, length, offset) { }
        public int Length => length;
        public int Position => position;
        public void Seek(int where) => position = Math.Clamp(where, 0, length);
        public void Dispose() { }

        ReadOnlySpan<byte> Take(long n)
        {
            if (n < 0 || n > length - position) throw new OverflowException("Reading past the end of the buffer");
            var span = data.AsSpan(offset + position, (int)n); position += (int)n; return span;
        }
        public void ReadValueSafe<T>(out T value) where T : unmanaged => value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));
        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint count);
            if (oneByteChars) { var bytes = Take(count); var chars = new char[count]; for (int i = 0; i < chars.Length; i++) chars[i] = (char)bytes[i]; s = new string(chars); }
            else s = new string(MemoryMarshal.Cast<byte, char>(Take(count * 2L)));
        }
        public void ReadValueSafe(out byte[] array) { ReadValueSafe(out int count); array = Take(count).ToArray(); }
    }
}
