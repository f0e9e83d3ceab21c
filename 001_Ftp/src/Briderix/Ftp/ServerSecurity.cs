#region

using System;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;

#endregion

namespace Briderix.Ftp
{
	/// <summary>
	///   this class allows you to specify the server TLS security.
	/// </summary>
	[Serializable]
	public class ServerSecurity : Security
	{
		/// <summary>
		///   Creates a new instance of a ServerSecurity class.
		/// </summary>
		public ServerSecurity()
		{
			// Starts with no certificate, so one must be assigned before this object can secure a
			// server connection.
			Certificate = null;
			// Kept in line with the DefaultValue(false) attribute on the property, so designers
			// treat a new instance as unchanged.
			RequireClientCertificate = false;
		}

		/// <summary>
		///   Indicates whether the server requires a client certificate.
		/// </summary>
		[DefaultValue(false), Description("Indicates whether the server requires a client certificate.")]
		public bool RequireClientCertificate { get; set; }

		/// <summary>
		///   The server certificate.
		/// </summary>
		public X509Certificate Certificate { get; set; }
	}
}
