/*
 * Serves MteMsgDataReader's length, byte references and slices directly from a managed
 * Memory<byte>. Slices are views over that buffer, not copies.
 */
using System;

namespace RALSANIX.ASTS.Client.Native
{
    internal sealed class BufferMteMsgDataReader : MteMsgDataReader
    {
        private readonly Memory<byte> buffer;

        public BufferMteMsgDataReader(Memory<byte> buffer)
        {
            this.buffer = buffer;
        }

        protected override int Length => buffer.Length;

        protected override ref byte GetDataRef(int offset) => ref buffer.Span[offset];

        protected override Span<byte> GetDataSpan(int offset, int length) => buffer.Span.Slice(offset, length);
    }
}
