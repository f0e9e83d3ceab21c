/*
 * Eight error kinds with implicit values, AuthenticationFailed 0 through TagNotSupported 7.
 */
namespace QuateTec
{
    /// <summary>
    /// Error code.
    /// </summary>
    public enum ErrorCode
    {
        AuthenticationFailed,
        DecryptionFailed,
        IncompleteMessage,
        InvalidLength,
        InvalidIdEncoding,
        InvalidSecurityFlag,
        MissingUserCredentials,
        TagNotSupported
    }
}
