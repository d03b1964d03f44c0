/*
 * Wraps a pointer to a native message laid out as a 4-byte length followed by that many data
 * bytes. The properties read the length from native memory on each access, and a null pointer acts
 * as an empty message of length 0.
 */
using System;
using System.Runtime.InteropServices;

namespace RALSANIX.ASTS.Client.Native
{
    internal readonly struct MteMsg
    {
        private readonly IntPtr msgPtr;

        public static readonly MteMsg Empty = new MteMsg(IntPtr.Zero); 

        private IntPtr DataPtr => msgPtr + Marshal.SizeOf<int>(); // length is the first 4 bytes

        public bool IsNull => msgPtr == IntPtr.Zero;

        public int Length => msgPtr == IntPtr.Zero ? 0 : Utils.Read<int>(msgPtr);

        public byte[] RawData => Utils.ReadBytes(DataPtr, Length);

        private MteMsg(IntPtr msgPtr) => this.msgPtr = msgPtr;

        public MteMsgDataReader GetReader() => new NativeMteMsgDataReader(DataPtr, Length);

        public void CopyTo(in Span<byte> target) => Utils.ReadBytes(DataPtr, Length).CopyTo(target);
    }
}
