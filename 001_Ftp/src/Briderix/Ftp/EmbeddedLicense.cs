/*
 * Declares an empty internal class, with no fields or methods, in the Briderix.Ftp namespace.
 */
namespace Briderix.Ftp
{
    internal class EmbeddedLicense
    {
    }
}
