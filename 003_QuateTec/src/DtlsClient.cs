/*
 * Configures a BouncyCastle DTLS client handshake around a .NET certificate chain whose last entry
 * is the client's own certificate. The constructor derives one signature-and-hash pair from that
 * certificate's signature OID. The same certificate's key algorithm, together with the FIPS flag,
 * chooses the offered cipher suites. During the handshake, GetAuthentication supplies a
 * ClientAuthentication object. That object hands the server certificate to the validation callback
 * and turns the chain and private key into signer credentials. After a successful handshake, the
 * resumable session replaces the stored one, so GetSessionToResume on this instance offers it
 * next.
 */
using System.Collections;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

/// <summary>
/// DTLS client for .NET
/// </summary>
/// <remarks>
/// The DTLS Client for .NET is based on the BouncyCastle C# TLS API.
/// <para>
/// The <see cref="DtlsClient"/> class supports DTLS 1.0 (RFC4347) and DTLS 1.2 (RFC6347).
/// Cipher suites are selected from the key algorithm of the client certificate.
/// </para>
/// <para>
/// Sessions are resumed when the server supports session resumption.
/// </para>
/// </remarks>
internal class DtlsClient : DefaultTlsClient
{
    // Variables
    private TlsSession mSession;
    private RemoteCertificateValidationCallback mCertificateCallback;
    private X509Certificate2Collection mClientCertificateChain;
    private SignatureAndHashAlgorithm mSignatureAndHashAlgorithm;
    private bool mFipsMode;
    private List<int> mDTLSCipherSuites = new List<int>();
    // Methods
    public DtlsClient(TlsSession session, RemoteCertificateValidationCallback certCallback, X509Certificate2Collection clientCertificateChain, bool FipsMode, List<int> dtlsCipherSuites)
    {
        mSession = session;
        mCertificateCallback = certCallback;
        mClientCertificateChain = clientCertificateChain;
        mDTLSCipherSuites = dtlsCipherSuites;
        // The chain must be assigned before this call because the method reads it. An empty chain
        // makes this call fail on index -1, so construction throws.
        UpdateSignatureAndHashAlgorithm();
        mFipsMode = FipsMode;
    }

    /// <summary>
    /// Returning null starts a full handshake, while a stored session offers its ID to the server
    /// for resumption.
    /// </summary>
    public override TlsSession GetSessionToResume()
    {
        return mSession;
    }

    private void UpdateSignatureAndHashAlgorithm()
    {
        CertificateValidator validator = new CertificateValidator();
        X509CertificateStructure[] certs = new X509CertificateStructure[mClientCertificateChain.Count];
        for (int i = mClientCertificateChain.Count - 1; i >= 0; i--)
        {
            certs[mClientCertificateChain.Count - 1 - i] = DotNetUtilities.FromX509Certificate(mClientCertificateChain[i] as X509Certificate2).CertificateStructure;
        }
        // Only the last certificate in the chain counts as the client certificate, and its
        // signature algorithm OID becomes the single pair this client uses.
        Org.BouncyCastle.X509.X509Certificate cert = DotNetUtilities.FromX509Certificate(mClientCertificateChain[mClientCertificateChain.Count - 1] as X509Certificate2);
        mSignatureAndHashAlgorithm = validator.GetSignatureAndHash(cert.SigAlgOid);
    }

    #region TlsClient Members.
    /// <summary>
    /// Returns a one-element list holding the pair derived from the client certificate in the
    /// constructor.
    /// </summary>
    public IList GetSupportedSignatureAlgorithms(byte certSA)
    {
        List<SignatureAndHashAlgorithm> list = new List<SignatureAndHashAlgorithm>();
        list.Add(mSignatureAndHashAlgorithm);
        return list;
    }

    /// <summary>
    /// The ClientVersion is the highest version number supported by the client
    /// </summary>
    /// <remarks>
    /// Retrieved from the context when required
    /// </remarks>
    public override ProtocolVersion ClientVersion
    {
        get
        {
            return ProtocolVersion.DTLSv12;
        }
    }

    /// <summary>
    /// The MinimumVersion is the lowest version number supported by the client
    /// </summary>
    public override ProtocolVersion MinimumVersion
    {
        get
        {
            return ProtocolVersion.DTLSv10;
        }
    }

    public override IDictionary GetClientExtensions()
    {
        // EnsureExtensionsInitialised gives a usable dictionary even when the base returns none,
        // so the encrypt-then-MAC extension can always be added.
        IDictionary clientExtensions = TlsExtensionsUtilities.EnsureExtensionsInitialised(base.GetClientExtensions());
        TlsExtensionsUtilities.AddEncryptThenMacExtension(clientExtensions);
        return clientExtensions;
    }

    public override void NotifyServerVersion(ProtocolVersion serverVersion)
    {
        base.NotifyServerVersion(serverVersion);
    }

    [SecuritySafeCritical]
    public override TlsAuthentication GetAuthentication()
    {
        // A new authentication object is built on each call. It shares this client's context,
        // callback and chain.
        return new ClientAuthentication(mContext, mCertificateCallback, mClientCertificateChain);
    }

    public override int[] GetCipherSuites()
    {
        // The suite list depends only on the last certificate's key algorithm and the FIPS flag,
        // so the chain must be non-empty here.
        return CipherSuiteSelector.SelectCipherSuites(mClientCertificateChain[mClientCertificateChain.Count - 1].GetKeyAlgorithm(), mFipsMode);
    }

    public override void NotifyHandshakeComplete()
    {
        base.NotifyHandshakeComplete();
        TlsSession newSession;
        // Only a session the context reports as resumable is kept. If its ID equals the stored one
        // nothing changes; otherwise it replaces the stored session for the next
        // GetSessionToResume call.
        if ((newSession = mContext.ResumableSession) != null)
        {
            byte[] newSessionId = newSession.SessionID;
            var newsid = Org.BouncyCastle.Utilities.Encoders.Hex.ToHexString(newSessionId);
            if (mSession != null && Org.BouncyCastle.Utilities.Arrays.AreEqual(mSession.SessionID, newSessionId))
            {
                return;
            }
            else
            {
                mSession = newSession;
            }
        }
    }

    [SecurityCritical]
    private class ClientAuthentication : TlsAuthentication
    {
        private readonly TlsContext mContext;

        private RemoteCertificateValidationCallback mCertificateCallback;
        private X509Certificate2Collection mClientCertificateChain;
        private CertificateValidator mValidator = new CertificateValidator();
        // Constructor
        internal ClientAuthentication(TlsContext context, RemoteCertificateValidationCallback certCallback, X509Certificate2Collection clientCertificateChain)
        {
            mContext = context;
            mCertificateCallback = certCallback;
            mClientCertificateChain = clientCertificateChain;
        }

        [SecuritySafeCritical]
        public virtual void NotifyServerCertificate(Certificate serverCertificate)
        {
            // Server certificate checks are left entirely to the validator and the caller's
            // callback.
            mValidator.ValidateCertificate(serverCertificate, mCertificateCallback);
        }

        [SecuritySafeCritical]
        public virtual TlsCredentials GetClientCredentials(Org.BouncyCastle.Crypto.Tls.CertificateRequest certificateRequest)
        {
            try
            {
                X509CertificateStructure[] certs = new X509CertificateStructure[mClientCertificateChain.Count];
                for (int i = mClientCertificateChain.Count - 1; i >= 0; i--)
                {
                    // Reverses the chain order. With three certificates, index 2 lands in slot 0
                    // and index 0 in slot 2, so the client certificate is sent first.
                    certs[mClientCertificateChain.Count - 1 - i] = DotNetUtilities.FromX509Certificate(mClientCertificateChain[i] as X509Certificate2).CertificateStructure;
                }
                Org.BouncyCastle.X509.X509Certificate cert = DotNetUtilities.FromX509Certificate(mClientCertificateChain[mClientCertificateChain.Count - 1] as X509Certificate2);
                SignatureAndHashAlgorithm signatureAndHashAlgorithm = mValidator.GetSignatureAndHash(cert.SigAlgOid);
                Certificate certAlice = new Certificate(certs);
                SignatureAndHashAlgorithm clientSignatureAndHashAlgorithm = null;
                // A null list means the certificate request carried no signature algorithms, as
                // with DTLS 1.0, so no match is required.
                if (certificateRequest.SupportedSignatureAlgorithms != null)
                {
                    foreach (SignatureAndHashAlgorithm item in certificateRequest.SupportedSignatureAlgorithms)
                    {
                        if (item.Signature == signatureAndHashAlgorithm.Signature && item.Hash == signatureAndHashAlgorithm.Hash)

                        {
                            clientSignatureAndHashAlgorithm = item;
                            break;
                        }
                    }
                    // When the server listed algorithms but none matches the certificate's pair,
                    // returning null sends no client certificate.
                    if (clientSignatureAndHashAlgorithm == null)
                    {
                        //client certificate is the last certificate in the chain
                        return null;
                    }
                }
                // The private key of the last certificate is converted to BouncyCastle form so the
                // credentials can sign during the handshake.
                AsymmetricKeyParameter privateKey = DotNetUtilities.GetKeyPair(mClientCertificateChain[mClientCertificateChain.Count - 1].PrivateKey).Private as AsymmetricKeyParameter;
                // The certificate's own pair is passed, which matches the found item in signature
                // and hash whenever the server sent a list.
                return new DefaultTlsSignerCredentials(mContext, certAlice, privateKey, signatureAndHashAlgorithm);
            }
            catch
            {
                throw;
            }
        }
    }
    #endregion
}
