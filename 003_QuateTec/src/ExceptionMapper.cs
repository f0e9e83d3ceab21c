/*
 * Turns a BouncyCastle TLS fatal alert into a TlsException with a readable message chosen by the
 * alert's numeric description code. CreateAlertException picks the text and CreateException builds
 * the exception. The inner exception is the alert's own inner exception when it has one, otherwise
 * the alert itself. Description codes not listed get the message "UNKNOWN" and no inner exception.
 */
using Org.BouncyCastle.Crypto.Tls;

internal static class ExceptionMapper
{
    /// <summary>
    /// Matches on AlertDescription, so description 42 gives "An invalid certificate was received."
    /// with the alert attached. The default arm passes null instead of the alert, so for unlisted
    /// codes the resulting exception carries neither the alert nor its cause.
    /// </summary>
    internal static TlsException CreateAlertException(TlsFatalAlert alert) => alert.AlertDescription switch
    {
        10 => CreateException("An inappropriate message was received.", alert),
        20 => CreateException("Invalid MAC.", alert),
        21 => CreateException("Decryption failed.", alert),
        22 => CreateException("TLSCipherText record overflow.", alert),
        30 => CreateException("Decompression failed due to improper input.", alert),
        40 => CreateException("Handshake failed, security parameters could not be established.", alert),
        41 => CreateException("No certificate was received.", alert),
        42 => CreateException("An invalid certificate was received.", alert),
        43 => CreateException("An unsupported certificate was received.", alert),
        44 => CreateException("A revoked certificate was received.", alert),
        45 => CreateException("An expired certificate was received.", alert),
        46 => CreateException("An unknown error occurred processing the received certificate.", alert),
        47 => CreateException("An illegal security parameter was specified.", alert),
        48 => CreateException("Certificate validation failed because the CA for the received certificate is unknown.", alert),
        49 => CreateException("The remote machine refused to proceed with security negotiations.", alert),
        50 => CreateException("A message could not be decoded because some field was out of the specified range or the length of the message was incorrect.", alert),
        51 => CreateException("A cryptographic operation has failed to complete successfully.", alert),
        60 => CreateException("Negotiation has failed to due to export restriction non-compliance.", alert),
        70 => CreateException("An unsupported protocol version was specified.", alert),
        71 => CreateException("Negotiation failed due to specified cipher being unsupported.", alert),
        80 => CreateException("An internal error has occurred.", alert),
        86 => CreateException("The fallback cipher specified is inappropriate.", alert),
        90 => CreateException("The handshake has been canceled.", alert),
        100 => CreateException("Renegotiation can not proceed at this time.", alert),
        110 => CreateException("An unsupported extension was specified.", alert),
        111 => CreateException("The specified certificate could not be found.", alert),
        112 => CreateException("The specified server name is not recognized.", alert),
        113 => CreateException("The server provided an invalid Online Certificate Status Protocol response.", alert),
        114 => CreateException("The server provided a certificate hash which does not match the certificate downloaded by the client.", alert),
        115 => CreateException("The PSK identity is unknown or invalid.", alert),
        _ => CreateException("UNKNOWN", null),
    };

    /// <summary>
    /// The null-conditional is needed because the default arm passes a null alert. In that case
    /// alert?.InnerException is null, the ternary falls back to alert (also null), and the
    /// TlsException is built with no inner exception. Otherwise a wrapped cause is preferred over
    /// the alert wrapper.
    /// </summary>
    private static TlsException CreateException(string message, TlsFatalAlert alert) => new TlsException(message, alert?.InnerException != null ? alert.InnerException : alert);
}
