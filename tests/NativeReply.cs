/*
 * Test helpers that play the native side and the caller's targets. NativeReply writes a reply
 * payload field by field with a BinaryWriter. It then copies the payload into unmanaged memory
 * behind its int32 length, so a parser reads it as a native message, and Dispose zeroes and frees
 * that block. Recorder logs each binder, target and record call as a string, so tests can compare
 * the exact order of calls and the decoded values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RALSANIX.ASTS.Client;
using RALSANIX.ASTS.Client.Meta;
using RALSANIX.ASTS.Client.Native;

namespace RALSANIX.ASTS.Client.Tests
{
    /// <summary>
    /// Plays the native library: writes a reply's payload, then places it in unmanaged memory
    /// behind its int32 length, as a native message.
    /// </summary>
    internal sealed class NativeReply : IDisposable
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;
        private IntPtr ptr;

        public NativeReply() { writer = new BinaryWriter(stream); }

        /// <summary>
        /// This writes a little-endian int32, the form that table refs, row counts and table counts
        /// take in the payload.
        /// </summary>
        public NativeReply Int(int value) { writer.Write(value); return this; }

        /// <summary>A row: field count, data length, the field numbers, then the texts.</summary>
        public NativeReply Row(byte[] numbers, params string[] texts)
        {
            var data = Parser.Encoding.GetBytes(string.Concat(texts));
            // The count is written as one byte, so a row can list at most 255 field numbers.
            writer.Write((byte) numbers.Length);
            // The data length covers only the texts, not the field numbers written before them.
            writer.Write(data.Length);
            writer.Write(numbers);
            writer.Write(data);
            return this;
        }

        public MteMsg ToNative(int cut = 0)
        {
            var payload = stream.ToArray();
            // A positive cut drops that many bytes from the end, giving a truncated reply whose
            // length prefix matches the shortened data.
            var length = payload.Length - cut;
            ptr = Marshal.AllocHGlobal(4 + length);
            Marshal.WriteInt32(ptr, length);
            Marshal.Copy(payload, 0, ptr + 4, length);
            // Unsafe.As reinterprets the bits of this local copy, not of the field, and the
            // message points at the block held in ptr until Dispose.
            var msgPtr = ptr;
            return Unsafe.As<IntPtr, MteMsg>(ref msgPtr);
        }

        /// <summary>Blanks the native payload, then frees it.</summary>
        public void Dispose()
        {
            if (ptr == IntPtr.Zero) return;
            // The length prefix gives how many payload bytes to zero; the four prefix bytes
            // themselves are not cleared.
            var length = Marshal.ReadInt32(ptr);
            Marshal.Copy(new byte[length], 0, ptr + 4, length);
            Marshal.FreeHGlobal(ptr);
            // Clearing ptr makes a second Dispose, or one with no ToNative before it, return at
            // once.
            ptr = IntPtr.Zero;
        }
    }

    /// <summary>Logs every call a parser makes on its targets and records.</summary>
    internal sealed class Recorder : IBinder2, ITarget2, IRecord
    {
        public readonly List<string> Log = new List<string>();
        /// <summary>
        /// A test can set Accepts to refuse some tables; Detect then returns null and those tables'
        /// rows are skipped with no target calls.
        /// </summary>
        public Func<Message, bool> Accepts = source => true;

        public ITarget2 Detect(Message source, string filter)
        {
            // This is logged before the accept check, so refused tables still show up in the log.
            Log.Add("table " + filter);
            return Accepts(source) ? this : null;
        }
        public void InitTableUpdate() => Log.Add("init");
        public void DoneTableUpdate() => Log.Add("done");
        public IRecord InitKeyRecord() { Log.Add("key"); return this; }
        public IRecord InitRecordUpdate(out bool isNew) { Log.Add("record"); isNew = true; return this; }
        public void DoneRecordUpdate() => Log.Add("end");
        public void SwitchOrderbook(string board, string paper) => Log.Add("switch");
        public void SetFieldValue(Field field, int? value) => Log.Add($"{field.Name} int {value}");
        public void SetFieldValue(Field field, long? value) => Log.Add($"{field.Name} long {value}");
        public void SetFieldValue(Field field, in StringValue value) => Log.Add($"{field.Name} string {value.Get()}");
        public void SetFieldValue(Field field, char value) => Log.Add($"{field.Name} char {value}");
        public void SetFieldValue(Field field, decimal? value) => Log.Add($"{field.Name} decimal {value}");
        /// <summary>
        /// Every record from this recorder has its Float fields decoded with 3 implied places.
        /// </summary>
        public sbyte GetDecimals() => 3;
        public void SetDecimals(sbyte decimals) => Log.Add("scale " + decimals);
    }
}
