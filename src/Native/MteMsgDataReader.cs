/*
 * Reads a byte source in sequence through a private cursor, while subclasses supply the length and
 * access to the bytes. Every Read and Skip checks the remaining room first and throws
 * InvalidOperationException rather than move past the end.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace RALSANIX.ASTS.Client.Native
{
    internal abstract class MteMsgDataReader
    {
        private int position;

        protected abstract int Length { get; }

        protected abstract ref byte GetDataRef(int offset);

        protected abstract Span<byte> GetDataSpan(int offset, int length);

        /// <summary>
        /// Returns a ref that reinterprets the bytes in place without copying them, so writes
        /// through it change the source.
        /// </summary>
        public ref T Read<T>() where T : unmanaged
        {
            EnsureAvailable(Unsafe.SizeOf<T>());
            ref var result = ref GetDataRef(position);
            position += Unsafe.SizeOf<T>();
            CheckOverflow();
            return ref Unsafe.As<byte, T>(ref result);
        }

        public Span<byte> Read(int count)
        {
            EnsureAvailable(count);
            var result = GetDataSpan(position, count);
            position += count;
            CheckOverflow();
            return result;
        }

        private void CheckOverflow()
        {
            if (position > Length)
            {
                throw new InvalidOperationException("Buffer overflow");
            }
        }

        private void EnsureAvailable(int count)
        {
            // Comparing against Length - position keeps a large count from overflowing a sum; for
            // example, with Length 10 and position 8, Read<int> needs 4 > 2 and throws.
            if (count < 0 || position < 0 || count > Length - position)
            {
                throw new InvalidOperationException("Buffer overflow");
            }
        }

        public void Skip(int count)
        {
            EnsureAvailable(count);
            position += count;
        }
    }
}
