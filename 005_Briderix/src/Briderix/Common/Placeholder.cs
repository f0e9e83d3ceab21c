namespace Briderix.Common
{
    /// <summary>
    /// The type under which the runtime license key is saved in and read from the license context.
    /// </summary>
    internal class Placeholder
    {
    }
}
