using System;
using System.Security.Cryptography.X509Certificates;

namespace Briderix.PowerTCP.Mail
{
	/// <summary>
	/// An X.509 certificate, as a mail program names its signer and recipients.
	/// </summary>
	public class Certificate
	{
		private X509Certificate2 certificate;

		/// <summary>
		/// Wraps a native certificate context.
		/// </summary>
		public Certificate(IntPtr handle) : this(new X509Certificate2(handle)) {}

		public Certificate(X509Certificate2 certificate)
		{
			this.certificate = certificate;
		}

		public IntPtr Handle
		{
			get {return certificate.Handle;}
		}

		public string EmailAddress
		{
			get {return certificate.GetNameInfo(X509NameType.EmailName, false);}
		}

		public string Name
		{
			get {return certificate.GetNameInfo(X509NameType.SimpleName, false);}
		}

		/// <summary>
		/// The key usage bits of the certificate (its low eight bits match X509KeyUsageFlags), with
		/// the enhanced key usages 1.3.6.1.5.5.7.3.1 to .8 from ServerAuth on.
		/// </summary>
		public KeyUsage KeyUsage
		{
			get
			{
				KeyUsage keyUsage = 0;
				foreach (X509Extension extension in certificate.Extensions)
				{
					if (extension is X509KeyUsageExtension)
						keyUsage |= (KeyUsage)((int)((X509KeyUsageExtension)extension).KeyUsages & 0xFF);
					else if (extension is X509EnhancedKeyUsageExtension)
						foreach (System.Security.Cryptography.Oid oid in ((X509EnhancedKeyUsageExtension)extension).EnhancedKeyUsages)
						{
							int purpose;
							if (oid.Value.StartsWith("1.3.6.1.5.5.7.3.") && int.TryParse(oid.Value.Substring(16), out purpose) && purpose >= 1 && purpose <= 8)
								keyUsage |= (KeyUsage)(128 << purpose);
						}
				}
				return keyUsage;
			}
		}
	}
}
