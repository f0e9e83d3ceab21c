/// <summary>
/// Four stages, First through Fourth, which take the default values 0 to 3.
/// </summary>
internal enum StageKind
{
    First,
    Second,
    Third,
    Fourth
}
