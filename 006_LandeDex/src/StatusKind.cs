/// <summary>
/// Four status values, First through Fourth, which take the default values 0 to 3.
/// </summary>
internal enum StatusKind
{
    First,
    Second,
    Third,
    Fourth
}
