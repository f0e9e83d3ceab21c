using System;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;

namespace Briderix.Telnet
{
    /// <summary>
    /// Configures security settings for server-side TCP sessions.
    /// </summary>
    [Serializable]
    public class ServerSecurity : Security
    {
        /// <summary>
        /// Initializes a new instance of the ServerSecurity object.
        /// </summary>
        public ServerSecurity()
        {
            // No certificate by default; one must be assigned before the server can authenticate.
            Certificate = null;
            // Matches the DefaultValue(false) attribute, so designers treat an unchanged instance
            // as default and clients need not present a certificate.
            RequireClientCertificate = false;
        }

        /// <summary>
        /// Indicates whether the server requires a client certificate.
        /// </summary>
        [DefaultValue(false)]
        [Description("Indicates whether the server requires a client certificate.")]
        public bool RequireClientCertificate { get; set; }

        /// <summary>
        /// The X509 certificate that the server uses for the authentication transaction.
        /// </summary>        
        public X509Certificate Certificate { get; set; }
    }
}
