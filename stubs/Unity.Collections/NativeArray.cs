// Stand-in for Unity.Collections.NativeArray (Unity engine): a view of a texture's pixel memory as elements of T, so
// that writes through it change the texture, as Texture2D.GetRawTextureData hands it out.
using System;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        private readonly byte[] memory;

        internal NativeArray(byte[] memory) => this.memory = memory;

        public int Length => memory == null ? 0 : memory.Length / Marshal.SizeOf<T>();

        public T this[int index]
        {
            get => MemoryMarshal.Cast<byte, T>(memory.AsSpan())[index];
            set => MemoryMarshal.Cast<byte, T>(memory.AsSpan())[index] = value;
        }

        public static void Copy(NativeArray<T> src, int srcIndex, T[] dst, int dstIndex, int length) =>
            MemoryMarshal.Cast<byte, T>(src.memory.AsSpan()).Slice(srcIndex, length).CopyTo(dst.AsSpan(dstIndex, length));
    }
}
