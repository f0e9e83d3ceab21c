/// <summary>
/// Random source: mix in byte-array or long seeds, then fill byte arrays.
/// </summary>
public interface IRandomGenerator
{
	void AddSeedMaterial(byte[] seed);

	void AddSeedMaterial(long seed);

	void NextBytes(byte[] bytes);

	void NextBytes(byte[] bytes, int start, int length);
}
