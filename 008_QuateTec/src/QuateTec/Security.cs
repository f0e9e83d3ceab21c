/*
 * QuateTec type with only a parameterless constructor.
 */
namespace QuateTec
{
	public class Security
	{
		public Security() { }
	}
}
