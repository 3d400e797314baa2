// Stand-in for Unity Netcode's buffers (Unity.Netcode.FastBufferWriter/Reader, Unity.Collections):
// unmanaged values written and read as raw bytes, growing up to the given maximum.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    /// <summary>
    /// Values are copied as raw bytes into a growing managed array, and the allocator argument is
    /// ignored. Dispose frees nothing here, while Unity's writer holds native memory that Dispose
    /// releases.
    /// </summary>
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public class FastBufferWriter : IDisposable
    {
        private byte[] _bytes;
        private readonly int _max;
        public int Length { get; private set; }

        public FastBufferWriter(int size, Collections.Allocator allocator, int maxSize = -1)
        {
            _bytes = new byte[size];
            _max = Math.Max(size, maxSize);
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int n = Unsafe.SizeOf<T>();
            if (Length + n > _max) throw new OverflowException($"Writing past the end of the buffer ({_max} bytes)");
            if (Length + n > _bytes.Length) Array.Resize(ref _bytes, Math.Min(_max, Math.Max(_bytes.Length * 2, Length + n)));
            T copy = value;
            MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)).CopyTo(_bytes.AsSpan(Length));
            Length += n;
        }

        public byte[] ToArray() => _bytes.AsSpan(0, Length).ToArray();
        public void Dispose() { }
    }

    public class FastBufferReader
    {
        private readonly byte[] _bytes;
        private int _at;
        public FastBufferReader(byte[] bytes) => _bytes = bytes;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int n = Unsafe.SizeOf<T>();
            if (_at + n > _bytes.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(_bytes.AsSpan(_at));
            _at += n;
        }
    }
}
