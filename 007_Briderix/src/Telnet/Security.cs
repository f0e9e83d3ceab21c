using System;
using System.ComponentModel;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

#pragma warning disable CS0618 // Type or member is obsolete

namespace Briderix.Telnet
{
	/// <summary>Provides a public base class for objects that define Client- and Server-side security.</summary>
	[global::System.Serializable]
	public class Security
	{
		/// <summary>Creates an instance with Protocols initialized to SslProtocols.Tls, SslProtocols.Tls11 and SslProtocols.Tls12 and CheckCertificateRevocation initialized to false.</summary>
		public Security()
		{
			// Tls and Tls11 are marked obsolete in newer frameworks, which is why CS0618 is
			// suppressed across this file.
			this.Protocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
			// The revocation list is not checked unless this is enabled.
			this.CheckCertificateRevocation = false;
		}

		/// <summary>
		/// GetsOrSets a value indicating whether the certificate revocation list is checked during authentication.
		/// </summary>
		[Description("Indicates whether the certificate revocation list is checked during authentication.")]
		[DefaultValue(false)]
		public bool CheckCertificateRevocation { get; set; }

		/// <summary>
		/// Gets or sets the System.Security.Authentication.SslProtocols available for authentication.
		/// </summary>
		[Description("Gets or sets the SSL/TLS Protocols available for authentication.")]
		[DefaultValue(SslProtocols.None)]
		public SslProtocols Protocols { get; set; }

		/// <summary>Provides a certificate callback.</summary>
		[NonSerialized]
		[global::System.Xml.Serialization.XmlIgnore]
		public RemoteCertificateValidationCallback ValidationCallback;
	}	

	/// <summary>Provides client-side security.</summary>
	[global::System.Serializable]
	public class ClientSecurity: Security
	{
		/// <summary>Creates an instance with TargetHost initialized to an empty string and Certificates initialized to an empty X509CertificateCollection.</summary>
		public ClientSecurity()
		{
			// Starts with an empty string rather than null.
			TargetHost = string.Empty;
			// Certificates and the callbacks are skipped by XML serialization, and the callbacks
			// also by binary serialization. They must be set again after deserializing.
			Certificates = new X509CertificateCollection();
		}

		#region Public Properties

		/// <summary>Gets or sets the X.509 client certificate used for authentication.</summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[global::System.Xml.Serialization.XmlIgnore]
		public X509CertificateCollection Certificates { get; set; }

		/// <summary>Gets or sets the remote host to be authenticated.</summary>
		[Description("Gets or sets the remote host to be authenticated.")]
		[DefaultValue("")]
		public string TargetHost { get; set; }
		#endregion

		///<summary>Provides a certificate callback.</summary>
		[NonSerialized]
		[global::System.Xml.Serialization.XmlIgnore]
		public LocalCertificateSelectionCallback SelectionCallback;
	}
}

#pragma warning restore CS0618 // Type or member is obsolete
