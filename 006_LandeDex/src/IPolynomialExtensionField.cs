/// <summary>
/// Extension field that also exposes its minimal polynomial.
/// </summary>
internal interface IPolynomialExtensionField : IExtensionField, IFiniteField
{
    IPolynomial MinimalPolynomial
    {
        get;
    }
}
