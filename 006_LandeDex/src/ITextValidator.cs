/// <summary>
/// Checks a string and reports whether it is valid.
/// </summary>
internal interface ITextValidator
{
    bool IsValid(string text);
}
