using System;

namespace RALSANIX.ASTS.Client.Native
{
    /// <summary>
    /// Reads a message payload in native memory; the memory must stay allocated while the reader
    /// and the spans it gives are in use.
    /// </summary>
    internal sealed class NativeMteMsgDataReader : MteMsgDataReader
    {
        private readonly IntPtr data;
        private readonly int length;

        public NativeMteMsgDataReader(IntPtr data, int length)
        {
            this.data = data;
            this.length = length;
        }

        protected override int Length => length;

        protected override ref byte GetDataRef(int offset) => ref Utils.Read<byte>(data + offset);

        protected override Span<byte> GetDataSpan(int offset, int length) => Utils.Read<byte>(data + offset, length);
    }
}
