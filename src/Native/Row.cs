/*
 * Parses rows from a message reader. Each row is a packed 5-byte header (a field-count byte, then
 * an int data length), then that many field-number bytes, then the data bytes. MteRow keeps spans
 * over the reader's bytes without copying them, and MteRowReader walks the data span with its own
 * offset.
 */
using System;
using System.Runtime.InteropServices;

namespace RALSANIX.ASTS.Client.Native
{
    internal readonly ref struct MteRow
    {
        /// <summary>
        /// Pack = 1 removes padding and keeps the header at 5 bytes to match the stream.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private readonly struct MteRowHeader
        {
            public readonly byte NumberOfFields;
            public readonly int DataLength;
        }

        public readonly Span<byte> FieldNumber;
        private readonly Span<byte> fieldData;

        private MteRow(in Span<byte> fieldNumber, in Span<byte> fieldData)
        {
            FieldNumber = fieldNumber;
            this.fieldData = fieldData;
        }

        public static void Skip(MteMsgDataReader reader)
        {
            // Skip must advance by the same amounts as Read, so that the reader stays aligned for
            // the next row.
            ref var header = ref reader.Read<MteRowHeader>();
            reader.Skip(header.NumberOfFields);
            reader.Skip(header.DataLength);
        }

        public static MteRow Read(MteMsgDataReader reader)
        {
            ref var header = ref reader.Read<MteRowHeader>();

            // With zero fields, FieldNumber is an empty span.
            var numbers = header.NumberOfFields > 0 ? reader.Read(header.NumberOfFields) : default;
            var data = reader.Read(header.DataLength);

            return new MteRow(in numbers, in data);
        }

        public MteRowReader GetDataReader() => new MteRowReader(in fieldData);
    }

    internal ref struct MteRowReader
    {
        private readonly Span<byte> data;
        private int offset;

        public MteRowReader(in Span<byte> data)
        {
            this.data = data;
            offset = 0;
        }

        public void Reset() => offset = 0;

        /// <summary>
        /// Only moves the offset; the next Read enforces the bounds.
        /// </summary>
        public void Skip(int length) => offset += length;

        /// <summary>
        /// The next length bytes of the row's data; reading past the data throws.
        /// </summary>
        public Span<byte> Read(int length)
        {
            var result = data.Slice(offset, length);
            offset += length;
            return result;
        }
    }
}
