/// <summary>
/// Two-valued direction flag: In or Out.
/// </summary>
enum Direction
{
    In,
    Out,
}
