/// <summary>
/// Init with dlxkf parameters, then GenerateKeyPair returns a dlxjy.
/// </summary>
public interface IKeyPairGenerator
{
	void Init(dlxkf parameters);

	dlxjy GenerateKeyPair();
}
