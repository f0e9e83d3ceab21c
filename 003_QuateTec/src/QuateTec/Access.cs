/*
 * Seven access kinds valued by position: Uninitialized is 0, ReadCreate is 6.
 */
namespace QuateTec
{
    /// <summary>
    /// Access.
    /// </summary>
    public enum Access
    {
        Uninitialized,
        NotAccessible,
        ReadOnly,
        WriteOnly,
        ReadWrite,
        AccessibleForNotify,
        ReadCreate
    }
}
