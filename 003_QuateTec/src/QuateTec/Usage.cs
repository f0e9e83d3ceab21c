/*
 * Seven kinds valued by position, Identifier 0 through Notification 6.
 */
namespace QuateTec
{
    /// <summary>
    /// Usage.
    /// </summary>
    public enum Usage
    {
        Identifier,
        Object,
        Table,
        TableEntry,
        TableColumn,
        Group,
        Notification
    }
}
