/*
 * Six choices valued by position: None 0 through Aes256 5.
 */
namespace QuateTec
{
    /// <summary>
    /// Privacy protocol.
    /// </summary>
    public enum PrivacyProtocol
    {
        None,
        Des,
        TripleDes,
        Aes128,
        Aes192,
        Aes256
    }
}
