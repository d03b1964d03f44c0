/*
 * Defines an exception that carries a numeric code, plus read-only snapshots of connection
 * certificates. Certificates reads the client and the server certificate from two native pointers
 * through MteConnCertReader. It wraps each result in a Certificate, which in turn wraps the owner
 * and issuer names in AltName objects. All values are copied once in the constructors and cannot
 * change later.
 */
using System;

namespace RALSANIX.ASTS.Client
{
	public class ClientException : Exception
	{
		public int Code { get; }
		
		/// <summary>
		/// The code goes both into Code and into the message, for example code 5 with text "denied"
		/// gives the message "[5]:denied".
		/// </summary>
		public ClientException(int code, string text) : base($"[{code}]:{text}") { Code = code; }
	}

	public sealed class AltName
	{
		public string Subject           { get; }
		public string OrganizationName  { get; }
		public string Surname           { get; }
		public string Description       { get; }
		
		internal AltName(Native.MteCertAltNameData src)
		{
			Subject           = src.Subject;
			OrganizationName  = src.OrganizationName;
			Surname           = src.Surname;
			Description       = src.Description;
		}
	}

	public sealed class Certificate
	{
		public AltName   Owner             { get; }
		public AltName   Issuer            { get; }
		public DateTime? ValidFrom         { get; }
		public DateTime? ValidTo           { get; }
		public DateTime? PrivateValidFrom  { get; }
		public DateTime? PrivateValidTo    { get; }
		public int       CertType          { get; }
		public bool      CertExpired       { get; }
		public bool      CertRevoked       { get; }
		public byte[]    CertEncoded       { get; }
		
		internal Certificate(Native.MteConnCertData src)
		{
			Owner             = new AltName(src.Owner);
			Issuer            = new AltName(src.Issuer);
			ValidFrom         = src.ValidFrom;
			ValidTo           = src.ValidTo;
			PrivateValidFrom  = src.PrivateValidFrom;
			PrivateValidTo    = src.PrivateValidTo;
			CertType          = src.CertType;
			// The native fields are integer flags, and any nonzero value counts as true.
			CertExpired       = src.CertExpired != 0;
			CertRevoked       = src.CertRevoked != 0;
			CertEncoded       = src.CertEncoded;
		}
	}

	public sealed class Certificates
	{
		public Certificate  Client  { get; }
		public Certificate  Server  { get; }
		
		/// <summary>
		/// Both pointers are read at construction, so they must point at valid native certificate
		/// data at that moment.
		/// </summary>
		internal Certificates(IntPtr clientPtr, IntPtr serverPtr)
		{
			Client  = new Certificate(Native.MteConnCertReader.Read(clientPtr));
			Server  = new Certificate(Native.MteConnCertReader.Read(serverPtr));
		}
	}
}
