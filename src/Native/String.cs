using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using RALSANIX.ASTS.Client.Annotations;

namespace RALSANIX.ASTS.Client.Native
{
    // native nul-terminated string buffer; text is encoded with Parser.Encoding

    internal sealed class MteString : IDisposable
    {
        /// <summary>
        /// Byte size for native error text buffers.
        /// </summary>
        public const int ErrorBufferLength = 256;

        private IntPtr buffer;
        private int bufferSize;
        private MteStringBuilder builder;

        public Span<byte> Span
        {
            get
            {
                // The span ends at the first nul, or at bufferSize if none is found.
                var len = Utils.GetNullTerminatedStringBytesCount(buffer, bufferSize);

                return Utils.Read<byte>(buffer, len);
            }
        }

        public MteString(int capacity)
        {
            EnsureCapacity(capacity);
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            FreeBuffer();
        }

        ~MteString()
        {
            FreeBuffer();
        }

        private void EnsureCapacity(int capacity)
        {
            // The buffer only grows; smaller requests keep the existing allocation.
            if (capacity < bufferSize)
                return;

            FreeBuffer();

            // one extra byte for the terminating nul
            bufferSize = Math.Max(capacity + 1, (int) (bufferSize * 1.5));
            buffer = Marshal.AllocHGlobal(bufferSize);

            // re-allocated or not, the buffer is new if it's time to change its size
            builder = new MteStringBuilder(buffer, bufferSize);
        }

        private void FreeBuffer()
        {
            // buffer may be freed in advance according to its usecase
            if (buffer == IntPtr.Zero)
            {
                return;
            }

            Marshal.FreeHGlobal(buffer);
            buffer = IntPtr.Zero;
        }

        /// <summary>
        /// The builder returned is reset and shares this object's buffer; it is valid until the
        /// next growth.
        /// </summary>
        public MteStringBuilder GetBuilder(int length)
        {
            EnsureCapacity(length);
            builder.Reset();
            return builder;
        }

        public void Set(string value)
        {
            Set(value.AsSpan());
        }

        [SuppressMessage("Microsoft.Security", "CA2103: Review imperative security")]
        public unsafe void Set(in ReadOnlySpan<char> value)
        {
            // Empty input only terminates the buffer at its start, clearing any earlier text.
            if (value.Length == 0)
            {
                *(byte*) buffer = 0;
                return;
            }

            fixed (char* pin = &value.GetPinnableReference())
            {
                int bytes;

                try
                {
                    // The first attempt assumes the text fits; the encoder throws
                    // ArgumentException when it does not.
                    bytes = Parser.Encoding.GetBytes(pin, value.Length, (byte*) buffer, bufferSize - 1);
                }
                catch (ArgumentException)
                {
                    // Growing frees the old buffer, so the text is encoded again from the start
                    // into the new one.
                    EnsureCapacity(Parser.Encoding.GetByteCount(pin, value.Length) + 1);
                    bytes = Parser.Encoding.GetBytes(pin, value.Length, (byte*) buffer, bufferSize - 1);
                }

                // the buffer may hold nul-bytes so explicit terminating nul is needed
                ((byte*) buffer)[bytes] = 0;
            }
        }

        [SuppressMessage("Microsoft.Security", "CA2103: Review imperative security")]
        public override string ToString()
        {
            return Utils.ReadNullTerminatedString(buffer, bufferSize);
        }

        /// <summary>
        /// Exposes the raw buffer pointer; it becomes invalid after growth or Dispose.
        /// </summary>
        public static implicit operator Ptr(MteString str)
        {
            return new Ptr(str.buffer);
        }

        // this type performs simple wrapping of IntPtr inside strongly typed struct

        [SuppressMessage("ReSharper", "UnusedMember.Local")]
        internal ref struct Ptr
        {
            private readonly IntPtr ptr;

            public Ptr(IntPtr ptr)
            {
                this.ptr = ptr;
            }
        }
    }

    // non-growing temporary string; uses pre-allocated buffer
    internal sealed class MteStringBuilder
    {
        private readonly IntPtr buffer;
        private readonly int bufferSize;
        private int offset;

        public MteStringBuilder(IntPtr buffer, int bufferSize)
        {
            this.buffer = buffer;
            this.bufferSize = bufferSize;
            offset = 0;
        }

        public void Reset()
        {
            offset = 0;
            AdjustOffset(0);
        }

        public unsafe void Append(char ch)
        {
            var bytes = AppendChars(&ch, 1);

            AdjustOffset(bytes);
        }

        /// <summary>
        /// Encodes the char once, then copies its bytes count - 1 more times, which holds for
        /// multibyte encodings.
        /// </summary>
        public unsafe void Append(char ch, int count)
        {
            if (count < 1)
            {
                return;
            }

            var ptr = (byte*) buffer + offset;

            if (Parser.Encoding.GetByteCount(&ch, 1) * count > bufferSize - offset - 1)
            {
                throw new ArgumentException("The builder has no room for " + count + " chars", nameof(count));
            }

            var bytes = AppendChars(&ch, 1);

            var dest = ptr + bytes;

            for (var i = 1; i < count; i++)
            {
                for (var j = 0; j < bytes; j++)
                {
                    *dest++ = ptr[j];
                }
            }

            AdjustOffset(bytes * count);
        }

        public unsafe void Append(in ReadOnlySpan<char> value)
        {
            fixed (char* pin = &value.GetPinnableReference())
            {
                var bytes = AppendChars(pin, value.Length);

                AdjustOffset(bytes);
            }
        }

        public unsafe void Append(string value)
        {
            fixed (char* pin = value)
            {
                var bytes = AppendChars(pin, value.Length);

                AdjustOffset(bytes);
            }
        }

        /// <summary>
        /// Returns bytes written; the encoder throws if the text exceeds the remaining space, less
        /// the byte kept for the terminating nul, and the builder never grows.
        /// </summary>
        private unsafe int AppendChars(char* ch, int count)
        {
            return Parser
                .Encoding
                .GetBytes(ch, count, (byte*) buffer + offset,
                    bufferSize - offset - 1);
        }

        [SuppressMessage("Microsoft.Usage", "CA1816: Call GC.SuppressFinalize")]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void AdjustOffset(int count)
        {
            offset += count;

            // buffer is pre-allocated and reused, make sure the string is terminated with \0
            *((byte*) buffer + offset) = 0;
        }
    }
}
