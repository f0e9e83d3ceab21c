using System;
using System.ComponentModel;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace Briderix.Sockets
{
    /// <summary>
    /// This class defines the security aspects for the <see cref="SslStreamBase"/>.
    /// This is a base class for <see cref="ClientSecurity"/> and <see cref="ServerSecurity"/>.
    /// </summary>
    [Serializable]
    public class Security
    {
        /// <summary>
        /// Delegate. Used to validate the certificate supplied 
        /// by the remote party. This delegate is not serialized.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]
        public RemoteCertificateValidationCallback ValidationCallback = null;

        /// <summary>
        /// Creates an instance of this object and applies default values to the properties.
        /// </summary>
        public Security()
        {
            // The constructor sets None so the operating system selects the protocol,
            // matching the default declared on the Protocols attribute.
            Protocols = SslProtocols.None;
            CheckCertificateRevocation = false;
        }

        /// <summary>
        /// Indicates whether the certificate revocation list is checked during authentication.
        /// </summary>
        [Description("Indicates whether the certificate revocation list is checked during authentication.")]
        [DefaultValue(false)]
        public bool CheckCertificateRevocation
        {
            // Off by default, so revoked certificates are not detected unless this is enabled.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets <see cref="System.Security.Authentication.SslProtocols"/> 
        /// available for authentication.
        /// </summary>
        [Description("Gets or sets the SSL/TLS Protocols available for authentication.")]
        [DefaultValue(SslProtocols.None)]
        public SslProtocols Protocols
        {
            get;
            set;
        }
    }


    /// <summary>
    /// This class defines the security aspects for the <see cref="SslStreamBase"/>.
    /// This class is used when the security is requested to be set at the Client side.
    /// </summary>
    [Serializable]
    public class ClientSecurity : Security
    {
        /// <summary>
        /// Delegate. Used to select the certificate to be provided to 
        /// the remote party for authentication. This delegate is not serialized.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]
        public LocalCertificateSelectionCallback SelectionCallback = null;

        /// <summary>
        /// Creates an instance of this object and applies default values to the properties.
        /// </summary>
        public ClientSecurity()
        {
            // Both start non-null so an unconfigured client can be used without null checks.
            TargetHost = string.Empty;
            Certificates = new X509CertificateCollection();
        }

        /// <summary>
        /// Gets or sets the <see cref="X509CertificateCollection"/> that contains the client certificates.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [XmlIgnore]
        public X509CertificateCollection Certificates
        {
            // Excluded from XML serialization, so certificates must be supplied again after
            // loading settings.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the remote host to be authenticated.
        /// </summary>
        [Description("Gets or sets the remote host to be authenticated.")]
        [DefaultValue("")]
        public string TargetHost
        {
            // An empty host is the default, matching the declared default value.
            get;
            set;
        }
    }


    /// <summary>
    /// This class defines the security aspects for the <see cref="SslStreamBase"/>.
    /// This class is used when the security is requested to be set at the Server side.
    /// </summary>
    [Serializable]
    public class ServerSecurity : Security
    {
        /// <summary>
        /// Creates an instance of this object and applies default values to the properties.
        /// </summary>
        public ServerSecurity()
        {
            // With no certificate set, the server has nothing to authenticate with until one is
            // assigned.
            Certificate = null;
            RequireClientCertificate = false;
        }

        /// <summary>
        /// Indicates whether the server requires a client certificate.
        /// </summary>
        [Description("Indicates whether the server requires a client certificate.")]
        [DefaultValue(false)]
        public bool RequireClientCertificate
        {
            // Off by default, so clients may connect without a certificate.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the certificate the server will be authenticated with.
        /// </summary>
        public X509Certificate Certificate
        {
            get;
            set;
        }
    }
}
