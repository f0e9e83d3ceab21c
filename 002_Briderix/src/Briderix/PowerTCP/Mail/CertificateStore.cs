using System;
using System.Collections;
using System.Security.Cryptography.X509Certificates;

namespace Briderix.PowerTCP.Mail
{
	/// <summary>
	/// One of the machine's certificate stores, opened for reading and writing.
	/// </summary>
	public class CertificateStore
	{
		private X509Store store;

		public CertificateStore(CertificateStoreLocation location, CertificateStoreName name)
		{
			store = new X509Store(name.ToString(), (StoreLocation)location);
			store.Open(OpenFlags.ReadWrite);
		}

		public IntPtr Handle
		{
			get {return store.StoreHandle;}
		}

		/// <summary>
		/// The certificates in the store, in store order.
		/// </summary>
		public ArrayList Certificates
		{
			get
			{
				ArrayList certificates = new ArrayList();
				foreach (X509Certificate2 certificate in store.Certificates)
					certificates.Add(new Certificate(certificate));
				return certificates;
			}
		}
	}
}
