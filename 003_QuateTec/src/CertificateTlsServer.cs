/*
 * Supplies the server side of a BouncyCastle DTLS handshake from a .NET certificate chain, and
 * every member takes the chain's last element as the server's own certificate. The constructor
 * stores the chain and reads that certificate's signature and hash pair once. GetCredentials later
 * compares this pair with the algorithms the client offered, then returns either signer
 * credentials or RSA encryption credentials. Cipher suites come from the certificate's key
 * algorithm and the FIPS flag. The certificate request asks the client for the same signature
 * type, and any client certificate received goes to the validator with the caller's callback.
 */
using System.Collections;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using CertificateRequest = Org.BouncyCastle.Crypto.Tls.CertificateRequest;
using Certificate = Org.BouncyCastle.Crypto.Tls.Certificate;

class CertificateTlsServer : DefaultTlsServer
{
    /// <summary>
    /// Caller-supplied callback, handed to the validator with each client certificate; this class
    /// never invokes it directly.
    /// </summary>
    RemoteCertificateValidationCallback certificateValidationCallback;
    /// <summary>
    /// Shared validator used by GetCertificateRequest, NotifyClientCertificate and both credential
    /// builders to map signature OIDs and to check client certificates.
    /// </summary>
    CertificateValidator validator = new CertificateValidator();
    /// <summary>
    /// Every member reads the server certificate at index Count - 1 and also takes the private key
    /// from it, so an empty collection makes each of them throw on the indexer.
    /// </summary>
    X509Certificate2Collection certificateChain;
    /// <summary>
    /// Signature and hash pair of the server certificate, fixed at construction and matched exactly
    /// against the client's list in GetCredentials.
    /// </summary>
    SignatureAndHashAlgorithm certificateSignatureAlgorithm;
    bool fipsMode;

    public CertificateTlsServer(RemoteCertificateValidationCallback validationCallback,
        X509Certificate2Collection serverCertificateChain, bool FipsMode)
        : base()
    {
        certificateValidationCallback = validationCallback;
        certificateChain = serverCertificateChain;
        // Must run after the chain is assigned because it reads the last certificate; fipsMode is
        // only needed later, by GetCipherSuites.
        InitializeSignatureAlgorithm();
        fipsMode = FipsMode;
    }

    /// <summary>
    /// Determines the signature and hash algorithm of the server certificate.
    /// </summary>
    void InitializeSignatureAlgorithm()
    {
        CertificateValidator certificateValidator = new CertificateValidator();
        X509CertificateStructure[] array = new X509CertificateStructure[certificateChain.Count];
        for (int i = certificateChain.Count - 1; i >= 0; i--)
        {
            array[certificateChain.Count - 1 - i] = DotNetUtilities.FromX509Certificate(certificateChain[i]).CertificateStructure;
        }
        X509Certificate localServerCertificate = DotNetUtilities.FromX509Certificate(certificateChain[certificateChain.Count - 1]);
        certificateSignatureAlgorithm = certificateValidator.GetSignatureAndHash(localServerCertificate.SigAlgOid);
    }

    protected override int[] GetCipherSuites()
    {
        // The base class offers these suites to the client; they are chosen from the last
        // certificate's key algorithm identifier together with the FIPS flag.
        return CipherSuiteSelector.SelectCipherSuites(certificateChain[certificateChain.Count - 1].GetKeyAlgorithm(), fipsMode);
    }

    public override CertificateRequest GetCertificateRequest()
    {
        X509Certificate localServerCertificate = DotNetUtilities.FromX509Certificate(certificateChain[certificateChain.Count - 1]);
        try
        {
            SignatureAndHashAlgorithm value = validator.GetSignatureAndHash(localServerCertificate.SigAlgOid);
            byte[] array;
            // The certificate type byte mirrors the server certificate's signature: 1 is rsa_sign
            // and 2 is dss_sign in TLS ClientCertificateType. An ECDSA signature yields ecdsa_sign.
            // Any other signature yields a single zero byte.
            if (value.Signature == 1)
            {
                array = new byte[1]
                {
                    1
                };
            }
            else if (value.Signature == 2)
            {
                array = new byte[1]
                {
                    2
                };
            }
            else if (value.Signature == SignatureAlgorithm.ecdsa)
            {
                array = new byte[1]
                {
                    ClientCertificateType.ecdsa_sign
                };
            }
            else
            {
                array = new byte[1];
            }
            IList arg = null;
            // Signature and hash pairs are only sent when the negotiated version allows the
            // extension; otherwise, or for an unrecognised signature type, arg stays null.
            if (TlsUtilities.IsSignatureAlgorithmsExtensionAllowed(mServerVersion))
            {
                if (value.Signature == 1)
                {
                    arg = GetRsaSignatureAlgorithms();
                }
                else if (value.Signature == 2)
                {
                    arg = GetDsaSignatureAlgorithms();
                }
                else if (value.Signature == SignatureAlgorithm.ecdsa)
                {
                    arg = GetEcdsaSignatureAlgorithms();
                }
            }

            // No certificate authority list is included in the request.
            IList x = null;
            return new CertificateRequest(array, arg, x);
        }
        catch { throw; }
    }

    IList GetRsaSignatureAlgorithms()
    {
        // Each hash code is paired with signature 1, giving five entries from (2,1) to (6,1) in
        // the order listed.
        byte[] array = new byte[5] { 2, 3, 4, 5, 6 };
        byte[] array2 = array;
        IList rsaSignatureAlgorithms = new ArrayList(array2.Length);
        for (int i = 0; i < array2.Length; i++)
        {
            rsaSignatureAlgorithms.Add(new SignatureAndHashAlgorithm(array2[i], 1));
        }

        return rsaSignatureAlgorithms;
    }

    IList GetDsaSignatureAlgorithms()
    {
        byte[] array = new byte[5] { 2, 3, 4, 5, 6 };
        byte[] array2 = array;
        IList dsaSignatureAlgorithms = new ArrayList(array2.Length);
        for (int i = 0; i < array2.Length; i++)
        {
            dsaSignatureAlgorithms.Add(new SignatureAndHashAlgorithm(array2[i], 2));
        }

        return dsaSignatureAlgorithms;
    }

    IList GetEcdsaSignatureAlgorithms()
    {
        // The same hash codes are used here, paired with the ECDSA signature.
        byte[] array = new byte[5] { 2, 3, 4, 5, 6 };
        IList ecdsaSignatureAlgorithms = new ArrayList(array.Length);
        for (int i = 0; i < array.Length; i++)
        {
            ecdsaSignatureAlgorithms.Add(new SignatureAndHashAlgorithm(array[i], SignatureAlgorithm.ecdsa));
        }

        return ecdsaSignatureAlgorithms;
    }

    [System.Security.SecuritySafeCritical]
    public override void NotifyClientCertificate(Certificate clientCertificate)
    {
        // The base server calls this when the client sends a certificate, and the whole check is
        // left to the validator together with the caller's callback.
        validator.ValidateCertificate(clientCertificate, certificateValidationCallback);
    }

    protected override ProtocolVersion MaximumVersion
    {
        // Together with MinimumVersion, this limits negotiation to DTLS 1.0 through DTLS 1.2.
        get { return ProtocolVersion.DTLSv12; }
    }

    protected override ProtocolVersion MinimumVersion
    {
        get { return ProtocolVersion.DTLSv10; }
    }

    public override TlsCredentials GetCredentials()
    {
        // When the client listed signature algorithms, credentials are returned only if one entry
        // equals the certificate's own signature and hash exactly. With no match, null is returned
        // and the key exchange code is never consulted.
        if (mSupportedSignatureAlgorithms != null && mSupportedSignatureAlgorithms.Count > 0)
        {
            foreach (SignatureAndHashAlgorithm value in mSupportedSignatureAlgorithms)
            {
                if (value.Signature != certificateSignatureAlgorithm.Signature || value.Hash != certificateSignatureAlgorithm.Hash)
                    continue;
                return GetSignerCredentials(value.Signature);
            }

            return null;
        }

        // Without a client list, the key exchange of the selected suite decides: code 1 uses the
        // certificate for RSA encryption, codes 17, 3, 5 and 19 request signing with signature
        // code 3, 2, 1 and 1, and any other code ends the handshake with fatal alert 80.
        switch (TlsUtilities.GetKeyExchangeAlgorithm(mSelectedCipherSuite))
        {
            case 1:
                return GetRsaEncryptionCredentials();
            case 17:
                return GetSignerCredentials(3);
            case 3:
                return GetSignerCredentials(2);
            case 5:
            case 19:
                return GetSignerCredentials(1);
            default:
                throw new TlsFatalAlert(80);
        }
    }

    public virtual TlsCredentials GetSignerCredentials(byte sa)
    {
        try
        {
            X509CertificateStructure[] array = new X509CertificateStructure[certificateChain.Count];
            for (int i = certificateChain.Count - 1; i >= 0; i--)
            {
                array[certificateChain.Count - 1 - i] = DotNetUtilities.FromX509Certificate(certificateChain[i]).CertificateStructure;
            }

            X509Certificate localServerCertificate =
                DotNetUtilities.FromX509Certificate(certificateChain[certificateChain.Count - 1]);
            SignatureAndHashAlgorithm sigAlg =
                validator.GetSignatureAndHash(localServerCertificate.SigAlgOid);
            // Only the server certificate is wrapped, so the handshake sends a one-element chain.
            Certificate localServerWrapper =
                new Certificate(new X509CertificateStructure[1] { localServerCertificate.CertificateStructure });

            // A request for a different signature type than the certificate's fails; for example,
            // asking for signature 2 when the certificate's signature is 1 throws the
            // CryptographicException below.
            if (sigAlg.Signature == sa)
            {
                // GetKeyPair converts the last certificate's .NET private key into a BouncyCastle
                // key pair, and only its private half is kept.
                AsymmetricKeyParameter parameter = DotNetUtilities.GetKeyPair(certificateChain[certificateChain.Count - 1].PrivateKey).Private;
                return new DefaultTlsSignerCredentials(
                    mContext,
                    localServerWrapper,
                    parameter,
                    sigAlg
                    );
            }
            throw new System.Security.Cryptography.CryptographicException("No appropriate certificate for KEX exchange.");
        }
        catch { throw; }
    }

    protected override TlsEncryptionCredentials GetRsaEncryptionCredentials()
    {
        try
        {
            X509Certificate localServerCertificate = DotNetUtilities.FromX509Certificate(certificateChain[certificateChain.Count - 1]);
            SignatureAndHashAlgorithm sigAlg = validator.GetSignatureAndHash(localServerCertificate.SigAlgOid);

            Certificate localServerWrapper =
                new Certificate(new X509CertificateStructure[1] { localServerCertificate.CertificateStructure });
            // As in GetSignerCredentials, the key comes from the last certificate, but here it is
            // used for RSA decryption of the client's key exchange rather than for signing.
            AsymmetricKeyParameter pk = DotNetUtilities.GetKeyPair(certificateChain[certificateChain.Count - 1].PrivateKey).Private;
            return new DefaultTlsEncryptionCredentials(
                mContext,
                localServerWrapper,
                pk);
        }
        catch { throw; }
    }
}
