// Stand-in for the Mentalis.org Security Library (Org.Mentalis.Security.Certificates), which no
// package registry here serves: only the members that EllefenNntp calls, done with .NET's own
// X509Certificate2.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Org.Mentalis.Security.Certificates
{
	/// <summary>
	/// A certificate, with its private key where the file held one.
	/// </summary>
	public class Certificate
	{
		/// <summary>
		/// Wraps a certificate of .NET.
		/// </summary>
		/// <param name="certificate">The certificate to wrap.</param>
		public Certificate(X509Certificate2 certificate)
		{
			X509 = certificate;
		}

		/// <summary>
		/// The certificate of .NET, as SslStream takes it.
		/// </summary>
		public X509Certificate2 X509 { get; }
	}

	/// <summary>
	/// The certificates of one PFX file.
	/// </summary>
	public class CertificateStore
	{
		// the certificates of the file
		private X509Certificate2Collection certificates;

		private CertificateStore(X509Certificate2Collection certificates)
		{
			this.certificates = certificates;
		}

		/// <summary>
		/// Loads the certificates of a PFX (PKCS #12) file.
		/// </summary>
		/// <param name="file">The path of the file.</param>
		/// <param name="password">The password of the file.</param>
		/// <returns>A store holding the certificates of the file.</returns>
		public static CertificateStore CreateFromPfxFile(string file, string password)
		{
			return new CertificateStore(X509CertificateLoader.LoadPkcs12CollectionFromFile(file, password));
		}

		/// <summary>
		/// Finds a certificate by its enhanced key usage.
		/// </summary>
		/// <param name="oids">The usages wanted, as OIDs.</param>
		/// <returns>The first certificate whose enhanced key usage holds one of the OIDs, else null.</returns>
		public Certificate FindCertificateByUsage(string[] oids)
		{
			foreach (X509Certificate2 certificate in certificates)
				foreach (X509Extension extension in certificate.Extensions)
					if (extension is X509EnhancedKeyUsageExtension usage)
						foreach (Oid oid in usage.EnhancedKeyUsages)
							if (Array.IndexOf(oids, oid.Value) >= 0)
								return new Certificate(certificate);
			return null;
		}
	}
}
