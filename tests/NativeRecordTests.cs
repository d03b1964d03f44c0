/*
 * Checks that records laid out in unmanaged memory are read back into managed objects: certificate
 * pairs by Certificates, name/value pointer arrays by Utils.Read, and Cyrillic text by MteString.
 * Each test builds its records with Alloc and Text. All their blocks stay allocated until Dispose
 * frees them after the test, so every pointer written into a record is still valid when it is
 * read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using RALSANIX.ASTS.Client.Native;
using Xunit;

namespace RALSANIX.ASTS.Client.Tests
{
    public class NativeRecordTests : IDisposable
    {
        private readonly List<IntPtr> allocated = new List<IntPtr>();

        public void Dispose() => allocated.ForEach(Marshal.FreeHGlobal);

        private IntPtr Alloc(int size)
        {
            // AllocHGlobal does not clear memory, so the block is zeroed here; any field a test
            // never writes then reads as a null pointer or a zero number.
            var ptr = Marshal.AllocHGlobal(size);
            allocated.Add(ptr);
            Marshal.Copy(new byte[size], 0, ptr, size);
            return ptr;
        }

        private IntPtr Text(string value)
        {
            // The trailing NUL ends the native string, and the bytes are in the reply code page,
            // so non-Latin text goes through the same encoding the readers use.
            var bytes = Parser.Encoding.GetBytes(value + "\0");
            var ptr = Alloc(bytes.Length);
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            return ptr;
        }

        // laid out as MteConnCertReader reads it off Windows: two alt-names of four string pointers,
        // four dates as seconds, three ints, the length and the data pointer
        private IntPtr Certificate(string owner, long validFrom, int expired, byte[] encoded)
        {
            var ptr = Alloc(MteConnCertReader.Size);
            // These are the owner's four strings, then the issuer's four; the issuer's last three
            // are written as zero pointers and come back as null strings.
            var names = new[] { owner, "Org", "Surname", "Desc", "Issuer CA", null, null, null };
            for (var i = 0; i < names.Length; i++)
            {
                Marshal.WriteIntPtr(ptr, i * IntPtr.Size, names[i] == null ? IntPtr.Zero : Text(names[i]));
            }
            var dates = 8 * IntPtr.Size;
            Marshal.WriteInt64(ptr, dates, validFrom);
            // This skips the four 8-byte dates, of which only the first is written. Ints follow at
            // tail (type), tail+4 (expired), tail+8 (revoked, left zero) and tail+12 (length),
            // with the data pointer at tail+16.
            var tail = dates + 4 * 8;
            Marshal.WriteInt32(ptr, tail, 2);
            Marshal.WriteInt32(ptr, tail + 4, expired);
            Marshal.WriteInt32(ptr, tail + 12, encoded.Length);
            var data = Alloc(encoded.Length);
            Marshal.Copy(encoded, 0, data, encoded.Length);
            Marshal.WriteIntPtr(ptr, tail + 16, data);
            return ptr;
        }

        [Fact]
        public void CertificatesAreReadFromNativeRecords()
        {
            var certificates = new Certificates(
                Certificate("Client", 1545041700, 7, new byte[] { 1, 2, 3 }),
                Certificate("Server", 0, 0, new byte[] { 9 }));

            var client = certificates.Client;
            Assert.Equal(("Client", "Org", "Surname", "Desc"), (client.Owner.Subject, client.Owner.OrganizationName, client.Owner.Surname, client.Owner.Description));
            Assert.Equal("Issuer CA", client.Issuer.Subject);
            Assert.Null(client.Issuer.Surname);
            // A zero date reads as null, as with ValidTo here and the server's ValidFrom below. A
            // nonzero count of seconds becomes a DateTime, which is compared in UTC.
            Assert.Equal(new DateTime(2018, 12, 17, 10, 15, 0, DateTimeKind.Utc), client.ValidFrom.Value.ToUniversalTime());
            Assert.Null(client.ValidTo);
            Assert.Equal(2, client.CertType);
            // The 7 written for expired reads as true, and the zeroed revoked int reads as false.
            Assert.True(client.CertExpired);
            Assert.False(client.CertRevoked);
            Assert.Equal(new byte[] { 1, 2, 3 }, client.CertEncoded);

            Assert.Equal("Server", certificates.Server.Owner.Subject);
            Assert.Null(certificates.Server.ValidFrom);
            Assert.False(certificates.Server.CertExpired);
            Assert.Equal(new byte[] { 9 }, certificates.Server.CertEncoded);
        }

        [Fact]
        public void NameValueRecordsAreReadFromNativeArrays()
        {
            var pairs = Alloc(4 * IntPtr.Size);
            var texts = new[] { "USERID", "Иванов", "TIMEOUT", "30" };
            for (var i = 0; i < texts.Length; i++)
            {
                Marshal.WriteIntPtr(pairs, i * IntPtr.Size, Text(texts[i]));
            }
            // Four pointers make two name/value pairs, read in order as name, then value.
            var parameters = Utils.Read<MteTransParam>(pairs, 2);
            Assert.Equal(("USERID", "Иванов"), (parameters[0].Name, parameters[0].Value));
            Assert.Equal(("TIMEOUT", "30"), (parameters[1].Name, parameters[1].Value));

            var table = Alloc(3 * IntPtr.Size);
            // The handle is an int in the first pointer-sized slot and the name pointer is in the
            // second; the third stays zero, so Params reads as null.
            Marshal.WriteInt32(table, 17);
            Marshal.WriteIntPtr(table, IntPtr.Size, Text("SECURITIES"));
            var snap = Utils.Read<MteSnapTable>(table, 1)[0];
            Assert.Equal((17, "SECURITIES", (string) null), (snap.Handle, snap.Name, snap.Params));
        }

        [Fact]
        public void NativeStringGrowsForLongerText()
        {
            // The string starts with room for 4 bytes, so the longer text must make it grow. Its
            // span must then hold exactly the code-page bytes of the text, with nothing after
            // them.
            using (var text = new MteString(4))
            {
                text.Set("Привет, мир");
                Assert.Equal("Привет, мир", text.ToString());
                Assert.Equal(Parser.Encoding.GetBytes("Привет, мир"), text.Span.ToArray());
                // Setting empty text after long text must give an empty string, not what is left
                // of the longer one.
                text.Set("");
                Assert.Equal("", text.ToString());
            }
        }
    }
}
