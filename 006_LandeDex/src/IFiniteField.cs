/// <summary>
/// Finite field described by its Characteristic, typed as object, and its Dimension.
/// </summary>
internal interface IFiniteField
{
	object Characteristic
	{
		get;
	}
	int Dimension
	{
		get;
	}
}
