/*
 * Checks a TLS server's certificate with the platform chain engine and maps CMS algorithm names to
 * TLS signature-and-hash codes. ValidateCertificate turns the first BouncyCastle certificate into
 * a native X509Certificate2 through WriteTempCertificate. It then builds a chain with online
 * revocation checks and lets an optional callback make the final decision before throwing on
 * rejection. GetSignatureAndHash stands alone and reports any unsupported or unreadable algorithm
 * as a fatal unsupported_certificate alert.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.X509;

internal class CertificateValidator
{
    [SecurityCritical]
    internal void ValidateCertificate(Org.BouncyCastle.Crypto.Tls.Certificate certificate, RemoteCertificateValidationCallback callback)
    {
        // Only the certificate at index 0 is checked, and nothing else the peer sent is added to
        // the chain's stores.
        Org.BouncyCastle.X509.X509Certificate bcCert = new Org.BouncyCastle.X509.X509Certificate(certificate.GetCertificateAt(0));
        X509Certificate2 nativeCert = WriteTempCertificate(bcCert.GetEncoded());

        X509Chain chain = new X509Chain();
        X509ChainPolicy policy = new X509ChainPolicy();

        // Revocation is checked online for every element of the chain, so building the chain may
        // go out over the network.
        policy.RevocationMode = X509RevocationMode.Online;
        policy.RevocationFlag = X509RevocationFlag.EntireChain;

        chain.ChainPolicy = policy;

        SslPolicyErrors result = SslPolicyErrors.None;

        bool valid = chain.Build(nativeCert);
        if (!valid)
            result |= SslPolicyErrors.RemoteCertificateChainErrors;

        // A given callback's answer replaces the result of Build, so it can accept a chain that
        // failed or reject one that passed; its sender argument is always null.
        if (callback != null)
            valid = callback(null, nativeCert, chain, result);

        if (!valid)
            throw new CryptographicException("Certificate failed authentication");
    }


    internal X509Certificate2 WriteTempCertificate(byte[] data)
    {
        // A fresh GUID keeps concurrent calls from sharing a file name.
        string path = Path.Combine(Path.GetTempPath(), "QuateTec-" + Guid.NewGuid());

        try
        {
            File.WriteAllBytes(path, data);
            return new X509Certificate2(path);
        }
        finally
        {
            // Runs after the certificate has been read from the file or loading threw, so the
            // temporary file is removed in both cases.
            File.Delete(path);
        }
    }


    internal SignatureAndHashAlgorithm GetSignatureAndHash(string algorithm)
    {
        try
        {

            // Digest algorithm name
            string digestAlgorithm = CmsSignedHelper.Instance.GetDigestAlgName(algorithm).ToLowerInvariant();

            byte hashAlgorithm;
            byte signatureAlgorithm;

            // Codes follow the TLS HashAlgorithm numbering; for example, a digest name of SHA256
            // lowercases to sha256 and gives 4.
            switch (digestAlgorithm)
            {
                case "md5":
                    hashAlgorithm = 1;
                    break;

                case "sha1":
                    hashAlgorithm = 2;
                    break;

                case "sha224":
                    hashAlgorithm = 3;
                    break;
                case "sha256":
                    hashAlgorithm = 4;
                    break;
                case "sha384":
                    hashAlgorithm = 5;
                    break;

                case "sha512":
                    hashAlgorithm = 6;
                    break;
                default:
                    throw new Exception("No valid hash algorithm in certificate.");
            }

            string encryptionAlgorithm = CmsSignedHelper.Instance.GetEncryptionAlgName(algorithm).ToLowerInvariant();

            // Codes follow the TLS SignatureAlgorithm numbering, so rsa gives 1, and together with
            // sha256 the result is (4, 1).
            switch (encryptionAlgorithm)
            {
                case "dsa":
                    signatureAlgorithm = 2;
                    break;
                case "rsa":
                    signatureAlgorithm = 1;
                    break;

                case "ecdsa":
                    signatureAlgorithm = 3;
                    break;

                default:
                    throw new Exception("No valid cipher algorithm in certificate.");
            }


            return new SignatureAndHashAlgorithm(hashAlgorithm, signatureAlgorithm);
        }
        catch (Exception e)
        {
            // Every failure, including a name the helper cannot resolve, becomes a fatal
            // unsupported_certificate alert that carries the original exception.
            throw new TlsFatalAlert(AlertDescription.unsupported_certificate, e);
        }
    }
}
