/// <summary>
/// Finite field that adds a Subfield and a Degree to IFiniteField.
/// </summary>
internal interface IExtensionField : IFiniteField
{
	IFiniteField Subfield
	{
		get;
	}
	int Degree
	{
		get;
	}
}
