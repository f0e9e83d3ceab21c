/// <summary>
/// Two-valued option selector whose members are First and Second.
/// </summary>
internal enum OptionKind
{
    First,
    Second
}
