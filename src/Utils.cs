/*
 * Low-level helpers that turn unmanaged memory and binary streams into strings, byte arrays and
 * spans. Native strings are measured up to a byte limit for a terminating zero, then decoded with
 * Parser.Encoding. Stream strings are read char by char through the BinaryReader's own encoding.
 * Factors is a table of powers of ten, filled once in the static constructor.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace RALSANIX.ASTS.Client
{
    internal static class Utils
    {
        public static readonly int MaxStackArraySize = 10 * 1024;

        /// <summary>
        /// Factors[i] is 10^i for i from 0 to 9, so Factors[3] is 1000. 10^9 is the largest power
        /// of ten that fits in an int.
        /// </summary>
        public static readonly int[] Factors = new int[10];

        static Utils()
        {
            Factors[0] = 1;
            for (int i = 1; i < Factors.Length; i++)
            {
                Factors[i] = Factors[i - 1] * 10;
            }
        }

        public static unsafe int GetNullTerminatedStringBytesCount(IntPtr buffer, int length)
        {
            byte* buf = (byte*)buffer;
            int i = 0;
            // Stops at the first zero byte and returns length if none occurs within length bytes.
            // For example, bytes 41 42 00 with length 8 give 2.
            for (; i < length; i++)
            {
                if (buf[i] == 0)
                {
                    break;
                }
            }
            return i;
        }

        public static unsafe string ReadNullTerminatedString(IntPtr buffer, int bufferSize = 65535)
        {
            if (buffer == IntPtr.Zero)
            {
                return null;
            }
            int length = GetNullTerminatedStringBytesCount(buffer, bufferSize);
            // Decodes exactly the counted bytes, so the terminator is excluded and an unterminated
            // string is cut at bufferSize.
            return new string((sbyte*)buffer, 0, length, Parser.Encoding);
        }

        public static unsafe Span<T> Read<T>(IntPtr buffer, int count)
            where T : unmanaged
        {
            return new Span<T>(buffer.ToPointer(), count);
        }

        public static unsafe ref T Read<T>(IntPtr buffer)
            where T : unmanaged
        {
            return ref Unsafe.AsRef<T>(buffer.ToPointer());
        }

        public static unsafe string GetString(in ReadOnlySpan<byte> span)
        {
            fixed (byte* p = &span.GetPinnableReference())
            {
                return new string((sbyte*)p, 0, span.Length, Parser.Encoding);
            }
        }

        #region BinaryReader Extensions

        /// <summary>
        /// Always consumes length chars, or what the stream has left, then cuts the result at the
        /// first '\0'.
        /// </summary>
        public static string ReadFixedString(this BinaryReader reader, int length)
        {
            char[] chars = reader.ReadChars(length);
            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] == '\0')
                {
                    return new string(chars, 0, i);
                }
            }

            return new string(chars);
        }

        public static string ReadNullTerminatedString(this BinaryReader reader)
        {
            StringBuilder sb = new StringBuilder();

            while (true)
            {
                // ReadChar throws EndOfStreamException if the stream ends before a '\0', so the
                // terminator must be present.
                char ch = reader.ReadChar();
                if (ch == '\0')
                {
                    break;
                }
                sb.Append(ch);
            }

            return sb.ToString();
        }

        public static byte[] ReadBytes(IntPtr buffer, int length)
        {
            byte[] bytes = null;
            ReadBytes(buffer, length, ref bytes);
            return bytes;
        }

        public static void ReadBytes(IntPtr buffer, int length, ref byte[] target)
        {
            if (buffer == IntPtr.Zero)
            {
                target = null;
                return;
            }

            // The existing array is reused only when its length already matches; otherwise a new
            // one is allocated, so callers must keep the reference written back to target.
            if (target == null || target.Length != length)
            {
                target = new byte[length];
            }

            Marshal.Copy(buffer, target, 0, length);
        }

        #endregion
    }
}
