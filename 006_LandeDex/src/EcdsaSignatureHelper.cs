/*
 * Prepares ECDSA signatures and public keys received in SSH wire form so a .NET asymmetric
 * algorithm object, addressed by member name through kngqe, can check them. DecodeSignature
 * unpacks the signature and also picks the hash from the curve size, storing that choice in
 * cngHashAlgo. VerifySignature then applies the stored choice, so DecodeSignature must run on the
 * same instance first. Curves map to field widths in bytes: nistp256 to 32, nistp384 to 48 and
 * nistp521 to 66.
 */
using System;
using System.IO;
using System.Security.Cryptography;

internal class EcdsaSignatureHelper
{
    internal const string ECDSA_256 = "ecdsa-sha2-nistp256";

    internal const string ECDSA_384 = "ecdsa-sha2-nistp384";

    internal const string ECDSA_521 = "ecdsa-sha2-nistp521";

    private object cngHashAlgo;

    /// <summary>
    /// Any key size other than 32, 48 or 66 leaves cngHashAlgo unchanged.
    /// </summary>
    private void SelectHashAlgorithm(int keySize)
    {
        if (keySize == 32)
        {
            this.cngHashAlgo = kngqe.egtey("System.Security.Cryptography.CngAlgorithm", "Sha256");
            return;
        }
        if (keySize == 48)
        {
            this.cngHashAlgo = kngqe.egtey("System.Security.Cryptography.CngAlgorithm", "Sha384");
            return;
        }
        if (keySize == 66)
        {
            this.cngHashAlgo = kngqe.egtey("System.Security.Cryptography.CngAlgorithm", "Sha512");
        }
    }

    public byte[] DecodeSignature(byte[] sig, string algoId)
    {
        int keySize = 0;
        if (algoId.Equals("ecdsa-sha2-nistp256"))
        {
            keySize = 32;
        }
        else if (algoId.Equals("ecdsa-sha2-nistp384"))
        {
            keySize = 48;
        }
        else
        {
            if (!algoId.Equals("ecdsa-sha2-nistp521"))
            {
                throw new ArgumentException("The ECDSA signature is of an unsupported type.");
            }
            // 66 bytes holds 521 bits rounded up to whole bytes.
            keySize = 66;
        }
        this.SelectHashAlgorithm(keySize);
        kngsw reader = new kngsw(sig);
        string format = reader.wxodu();
        // The outer format string only has to be one of the three names; it is not compared with
        // algoId.
        if (!format.Equals("ecdsa-sha2-nistp256") && !format.Equals("ecdsa-sha2-nistp384") && !format.Equals("ecdsa-sha2-nistp521"))
        {
            throw new IOException("Peer sent wrong signature format");
        }
        kngsw innerReader = new kngsw(reader.wxods());
        byte[] rBytes = innerReader.wxodr().fjiae();
        byte[] sBytes = innerReader.wxodr().fjiae();
        if (rBytes.Length > keySize)
        {
            throw new IOException("Error in ECDSA signature, r is too long.");
        }
        if (sBytes.Length > keySize)
        {
            throw new IOException("Error in ECDSA signature, s is too long.");
        }
        if (rBytes.Length == 0)
        {
            throw new IOException("Error in ECDSA signature, r is empty.");
        }
        if (sBytes.Length == 0)
        {
            throw new IOException("Error in ECDSA signature, s is empty.");
        }
        // r and s are right-aligned into two fixed keySize halves with zero fill. For nistp256, a
        // 31-byte r goes to offset 1 and a 32-byte s goes to offset 32 of the 64-byte result.
        byte[] result = new byte[keySize * 2];
        rBytes.CopyTo(result, keySize - rBytes.Length);
        sBytes.CopyTo(result, keySize * 2 - sBytes.Length);
        if (reader.wxodw() != 0)
        {
            throw new IOException("Padding in ECDSA signature.");
        }
        return result;
    }

    /// <summary>
    /// Skips leading zero bytes and shortens length to match. If the first byte left has its top
    /// bit set, one zero is written first so the value still reads as positive; for example 00 00
    /// 80 01 becomes 00 80 01.
    /// </summary>
    private byte[] TrimLeadingZeros(byte[] full, int offset, int length)
    {
        MemoryStream memoryStream = new MemoryStream();
        while (full[offset] == 0)
        {
            offset++;
            length--;
        }
        if (full[offset] >= 128)
        {
            memoryStream.WriteByte(0);
        }
        memoryStream.Write(full, offset, length);
        return memoryStream.ToArray();
    }

    public byte[] DecodePublicKey(byte[] key, string algoId)
    {
        kngsw reader = new kngsw(key);
        string format = reader.wxodu();
        if (!format.Equals("ecdsa-sha2-nistp256") && !format.Equals("ecdsa-sha2-nistp384") && !format.Equals("ecdsa-sha2-nistp521"))
        {
            throw new ArgumentException("This is not an ssh-ECDSA public key");
        }
        string curve = reader.wxodu();
        // algoId must end with the curve name read from the key, such as nistp256, and the next
        // field is returned as it is.
        if (!algoId.EndsWith(curve))
        {
            throw new IOException(string.Format("Selected algorithm curve and key curve do not match. Expected: {0} Received: {1}", algoId.Substring(algoId.LastIndexOf('-')), curve));
        }
        byte[] result = reader.wxods();
        if (reader.wxodw() != 0)
        {
            throw new IOException("Padding in ECDSA public key.");
        }
        return result;
    }

    public bool VerifySignature(byte[] Hash, byte[] Signature, byte[] serverKey, string algoId)
    {
        // The algorithm object is built from serverKey, and its HashAlgorithm is set to the value
        // DecodeSignature chose. VerifyData then gets Hash as the data along with Signature. Clear
        // runs only when VerifyData returns without throwing.
        AsymmetricAlgorithm asymmetricAlgorithm = kngta.uxvds(kngqd.pepjk(serverKey, kngqb.ECDSAPublicKey));
        kngqe.egtew(asymmetricAlgorithm, "HashAlgorithm", this.cngHashAlgo);
        bool result = (bool)kngqe.egteu(asymmetricAlgorithm, "VerifyData", new object[]
        {
            Hash,
            Signature
        });
        kngqe.egtev(asymmetricAlgorithm, "Clear", null);
        return result;
    }
}
