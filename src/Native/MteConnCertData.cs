using System;

namespace RALSANIX.ASTS.Client.Native
{
    /// <summary>
    /// A connection certificate as MteConnCertReader reads it from the native record.
    /// </summary>
    internal sealed class MteConnCertData
    {
        public MteCertAltNameData Owner;
        public MteCertAltNameData Issuer;
        public DateTime? ValidFrom;
        public DateTime? ValidTo;
        public DateTime? PrivateValidFrom;
        public DateTime? PrivateValidTo;
        public int CertType;
        public int CertExpired;
        public int CertRevoked;
        public byte[] CertEncoded;
    }

    /// <summary>
    /// The four name strings of a certificate's owner or issuer.
    /// </summary>
    internal sealed class MteCertAltNameData
    {
        public string Subject;
        public string OrganizationName;
        public string Surname;
        public string Description;
    }
}
