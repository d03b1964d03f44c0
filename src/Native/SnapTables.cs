/*
 * MteSnapTable mirrors a native entry made of an int handle and two string pointers.
 * MteSnapTables.Get exposes count consecutive entries at its pointer as a span and decodes names
 * only when they are read.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace RALSANIX.ASTS.Client.Native
{
    public readonly struct MteSnapTable
    {
        public readonly int Handle;
        private readonly IntPtr namePtr;
        private readonly IntPtr paramsPtr;

        public string Name => Utils.ReadNullTerminatedString(namePtr);

        public string Params => Utils.ReadNullTerminatedString(paramsPtr);
    }

    public readonly ref struct MteSnapTables
    {
        private readonly IntPtr tablePtr;

        public Span<MteSnapTable> Get(int count)
        {
            return Utils.Read<MteSnapTable>(tablePtr, count);
        }
    }
}
