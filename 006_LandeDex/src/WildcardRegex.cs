using System.Text.RegularExpressions;

internal class WildcardRegex : Regex
{
    public WildcardRegex(string pattern) : base(WildcardToRegex(pattern))
    {

    }

    public WildcardRegex(string pattern, RegexOptions options) : base(WildcardToRegex(pattern), options)
    {

    }

    /// <summary> 
    /// Converts a standard shell wildcard pattern into a regex pattern.
    /// </summary>
    /// <param name="pattern">The wildcard pattern.</param> 
    /// <returns>The regex pattern.</returns> 
    public static string WildcardToRegex(string pattern)
    {
        // Escape turns every wildcard into an escaped literal, so only the escaped forms are
        // swapped back; the anchors force a whole-string match, e.g. "a*.txt" becomes
        // "^a.*\.txt$".
        return "^" + Escape(pattern)
          .Replace("\\*", ".*")
          .Replace("\\?", ".")
          + "$";
    }
}
