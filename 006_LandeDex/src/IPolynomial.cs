/// <summary>
/// Polynomial described by its Degree and the exponents it contains.
/// </summary>
internal interface IPolynomial
{
	int Degree
	{
		get;
	}

	int[] GetExponentsPresent();
}
