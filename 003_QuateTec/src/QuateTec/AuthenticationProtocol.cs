/*
 * Seven choices valued by position: None is 0, Sha512 is 6.
 */
namespace QuateTec
{
    /// <summary>
    /// Authentication protocol.
    /// </summary>
    public enum AuthenticationProtocol
    {
        None,
        Md5,
        Sha,
        Sha224,
        Sha256,
        Sha384,
        Sha512
    }
}
