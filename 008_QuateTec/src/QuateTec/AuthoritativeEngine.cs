/*
 * Engine type exposing an integer Time, which this code returns as 0.
 */
namespace QuateTec
{
	public class AuthoritativeEngine
	{
		public AuthoritativeEngine() { }

		public int Time { get { return 0; } }
	}
}
