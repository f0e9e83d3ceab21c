/*
 * Values follow declaration order, Success 0 through InconsistentName 18, matching SNMP
 * error-status numbers; inserting or reordering members would shift them.
 */
namespace QuateTec
{
    /// <summary>
    /// Error status.
    /// </summary>
    public enum ErrorStatus
    {
        Success,
        TooBig,
        NoSuchName,
        BadValue,
        ReadOnly,
        GeneralError,
        NoAccess,
        WrongType,
        WrongLength,
        WrongEncoding,
        WrongValue,
        NoCreation,
        InconsistentValue,
        ResourceUnavailable,
        CommitFailed,
        UndoFailed,
        AuthorizationError,
        NotWritable,
        InconsistentName
    }
}
