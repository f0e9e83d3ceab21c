/// <summary>
/// Exposes a point map and whether applying it is efficient.
/// </summary>
internal interface IEndomorphism
{
    IPointMap PointMap { get; }

    bool HasEfficientPointMap { get; }
}
