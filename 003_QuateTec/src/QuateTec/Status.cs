/*
 * Six statuses valued by position, Uninitialized 0 through Deprecated 5.
 */
namespace QuateTec
{
    /// <summary>
    /// Status.
    /// </summary>
    public enum Status
    {
        Uninitialized,
        Current,
        Mandatory,
        Optional,
        Obsolete,
        Deprecated
    }
}
