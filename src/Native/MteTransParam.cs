/*
 * Views a native pair of pointers to nul-terminated name and value strings. Each property read
 * decodes its string from native memory again, so the memory they point to must stay valid while
 * it is read.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace RALSANIX.ASTS.Client.Native
{
    public readonly struct MteTransParam
    {
        private readonly IntPtr namePtr;
        private readonly IntPtr valuePtr;

        public string Name
        {
            [SuppressMessage("Microsoft.Security", "CA2103: Review imperative security")]
            get => Utils.ReadNullTerminatedString(namePtr);
        }

        public string Value
        {
            [SuppressMessage("Microsoft.Security", "CA2103: Review imperative security")]
            get => Utils.ReadNullTerminatedString(valuePtr);
        }
    }
}
