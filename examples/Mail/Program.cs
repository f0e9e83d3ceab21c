using System;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Briderix.PowerTCP.Mail;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

// Puts a signing certificate and two recipients' (throwaway, with e-mail addresses) into the current
// user's Mail store, opens the S/MIME options dialog with them, prints the choices made on OK and takes
// the certificates out of the store again.
public class Program
{
    [STAThread]
    public static void Main()
    {
        X509Certificate2[] certificates = {
            MakeCertificate("Signer", "signer@example.com"),
            MakeCertificate("One", "one@example.com"),
            MakeCertificate("Two", "two@example.com") };
        X509Store store = new X509Store("Mail", StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.AddRange(new X509Certificate2Collection(certificates));
        try
        {
            ArrayList recipients = new ArrayList { new Certificate(certificates[1]), new Certificate(certificates[2]) };
            using (SMimeForm form = new SMimeForm(false, EncodingMethod.BaseOnly, SigningMethod.RSA,
                new Certificate(certificates[0]), EncryptingMethod.DES, recipients))
            {
                if (form.ShowDialog() != DialogResult.OK)
                {
                    Console.WriteLine("Cancelled");
                    return;
                }
                Console.WriteLine("UseSMime: " + form.UseSMime);
                Console.WriteLine("EncodingMethod: " + form.EncodingMethod);
                Console.WriteLine("SignMethod: " + form.SignMethod);
                Console.WriteLine("EncryptMethod: " + form.EncryptMethod);
                Console.WriteLine("SignCert: " + (form.SignCert == null ? "" : form.SignCert.EmailAddress));
                foreach (Certificate recipient in form.EncryptCerts)
                    Console.WriteLine("EncryptCert: " + recipient.EmailAddress);
            }
        }
        finally
        {
            store.RemoveRange(new X509Certificate2Collection(certificates));
            store.Close();
        }
    }

    /// <summary>
    /// A self-signed certificate for name and email, valid for a day, for signing and encrypting mail.
    /// </summary>
    public static X509Certificate2 MakeCertificate(string name, string email)
    {
        RsaKeyPairGenerator keyGenerator = new RsaKeyPairGenerator();
        keyGenerator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
        AsymmetricCipherKeyPair keys = keyGenerator.GenerateKeyPair();
        X509Name subject = new X509Name("CN=" + name + ", E=" + email);
        X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
        generator.SetIssuerDN(subject);
        generator.SetSubjectDN(subject);
        generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
        generator.SetPublicKey(keys.Public);
        generator.AddExtension(X509Extensions.KeyUsage, false, new Org.BouncyCastle.Asn1.X509.KeyUsage(Org.BouncyCastle.Asn1.X509.KeyUsage.DigitalSignature | Org.BouncyCastle.Asn1.X509.KeyUsage.KeyEncipherment));
        generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.IdKPEmailProtection));
        return new X509Certificate2(generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private)).GetEncoded());
    }
}
