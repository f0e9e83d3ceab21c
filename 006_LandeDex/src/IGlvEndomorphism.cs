/// <summary>
/// Endomorphism that can also split a scalar into an object array.
/// </summary>
internal interface IGlvEndomorphism : IEndomorphism
{
    object[] DecomposeScalar(object k);
}
