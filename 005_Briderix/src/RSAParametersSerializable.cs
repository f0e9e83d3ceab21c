using System.Runtime.Serialization;
using System.Security.Cryptography;

/// <summary>
/// Serializable form of an RSA public key, as stored in the embedded key resource.
/// </summary>
[DataContract]
internal class RSAParametersSerializable
{
    [DataMember]
    public byte[] Modulus { get; set; }

    [DataMember]
    public byte[] Exponent { get; set; }

    public RSAParameters RSAParameters
    {
        get { return new RSAParameters { Modulus = Modulus, Exponent = Exponent }; }
    }
}
