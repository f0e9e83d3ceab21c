/// <summary>
/// Produces a dlxir, given the dlxir that already exists.
/// </summary>
internal interface IPrecomputeCallback
{
	dlxir Precompute(dlxir existing);
}
