/*
 * Decodes a native certificate record, given by pointer, into an MteConnCertData: two blocks of
 * four string pointers (owner, then issuer), four dates, three int flags, then a length and a
 * pointer to the encoded certificate bytes. Offsets depend on pointer size and platform, because
 * each date is a SYSTEMTIME struct on Windows and an 8-byte seconds count elsewhere. Read walks a
 * byte pointer through the blocks in that order and hands each block to ReadAltName or ReadDate.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using RALSANIX.ASTS.Client.Annotations;

namespace RALSANIX.ASTS.Client.Native
{
    internal static class MteConnCertReader
    {
        private const int AltNameFields = 4;
        private const int DateFieldCount = 4;
        private const int WinSystemTimeSize = 16; // sizeof(SYSTEMTIME)
        private const int UnixInt64Size = 8; // sizeof(unsigned long int)

        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Chooses the date layout used by DateSize; any of the Windows platform IDs counts as
        /// Windows.
        /// </summary>
        private static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT
                                                 || Environment.OSVersion.Platform == PlatformID.Win32S
                                                 || Environment.OSVersion.Platform == PlatformID.Win32Windows
                                                 || Environment.OSVersion.Platform == PlatformID.WinCE;

        private static readonly int TailSize = 12 + (2 * IntPtr.Size);

        private static readonly int AltNameSize = AltNameFields * IntPtr.Size;

        private static readonly int DateSize = IsWindows ? WinSystemTimeSize : UnixInt64Size;
        private static readonly int DatesSize = DateFieldCount * DateSize;

        /// <summary>
        /// Total record size in bytes; on 64-bit Windows 32 + 32 + 4 * 16 + (12 + 16) = 156, on
        /// 64-bit Unix 32 + 32 + 4 * 8 + 28 = 124.
        /// </summary>
        internal static int Size => AltNameSize + AltNameSize + DatesSize + TailSize;

        internal static unsafe MteConnCertData Read(IntPtr ptr)
        {
            var result = new MteConnCertData();

            // A null pointer yields a result with every field at its default instead of throwing.
            if (ptr == IntPtr.Zero)
            {
                return result;
            }

            var p = (byte*) ptr;

            result.Owner = ReadAltName(p);
            result.Issuer = ReadAltName(p + AltNameSize);

            // Steps past both name blocks, so the dates start at 2 * AltNameSize, which is 64
            // bytes on 64-bit.
            p += AltNameSize * 2;

            result.ValidFrom = ReadDate(p, 0);
            result.ValidTo = ReadDate(p, 1);
            result.PrivateValidFrom = ReadDate(p, 2);
            result.PrivateValidTo = ReadDate(p, 3);

            p += DatesSize;

            result.CertType = *(int*) (p + (0 * sizeof(int)));
            result.CertExpired = *(int*) (p + (1 * sizeof(int)));
            result.CertRevoked = *(int*) (p + (2 * sizeof(int)));

            var clen = *(int*) (p + (3 * sizeof(int)));
            // The data pointer follows the four ints, where its slot stays pointer-aligned.
            var datap = *(IntPtr*) (p + (4 * sizeof(int)));
            // Bytes are copied into a managed array only when there is both a pointer and a
            // positive length; otherwise CertEncoded keeps its default.
            if (datap != IntPtr.Zero && clen > 0)
            {
#pragma warning disable CA1416
                result.CertEncoded = new byte[clen];
                Marshal.Copy(datap, result.CertEncoded, 0, clen);
#pragma warning restore CA1416
            }

            // isEncoded will not be read
            return result;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private static unsafe MteCertAltNameData ReadAltName(byte* p)
        {
            return new MteCertAltNameData
            {
                Subject = Utils.ReadNullTerminatedString(*(IntPtr*) p),
                OrganizationName = Utils.ReadNullTerminatedString(*(IntPtr*) (p + IntPtr.Size)),
                Surname = Utils.ReadNullTerminatedString(*(IntPtr*) (p + (2 * IntPtr.Size))),
                Description = Utils.ReadNullTerminatedString(*(IntPtr*) (p + (3 * IntPtr.Size)))
            };
        }

        /// <summary>
        /// Returns null for an unset (zero) date or for fields that form no valid DateTime, so bad
        /// native dates never throw out of Read.
        /// </summary>
        private static unsafe DateTime? ReadDate(byte* p, int index)
        {
            var dp = p + (index * DateSize);

            if (IsWindows)
            {
                var year = *(ushort*) dp;
                if (year == 0)
                    return null;

                try
                {
                    // SYSTEMTIME holds eight ushorts: year, month, day of week, day, hour, minute,
                    // second, millisecond; the day of week at index 2 is skipped because DateTime
                    // derives it.
                    return new DateTime(year,
                        *(ushort*) (dp + (1 * sizeof(ushort))),
                        *(ushort*) (dp + (3 * sizeof(ushort))),
                        *(ushort*) (dp + (4 * sizeof(ushort))),
                        *(ushort*) (dp + (5 * sizeof(ushort))),
                        *(ushort*) (dp + (6 * sizeof(ushort))),
                        *(ushort*) (dp + (7 * sizeof(ushort))));
                }
                catch (ArgumentOutOfRangeException)
                {
                    return null;
                }
            }
            else
            {
                // unix
                var secs = *(long*) dp;
                if (secs == 0L)
                    return null;

                try
                {
                    // Treats the value as seconds since 1970 UTC and converts it to local time;
                    // for example 86400 gives 2 January 1970 00:00 UTC, expressed in the local
                    // zone.
                    return UnixEpoch.AddSeconds(secs).ToLocalTime();
                }
                catch (ArgumentOutOfRangeException)
                {
                    return null;
                }
            }
        }
    }
}
