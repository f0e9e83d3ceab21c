/*
 * Public QuateTec type offering only a parameterless constructor.
 */
using System.Drawing.Design;
using System.Reflection;
using System.Windows.Forms;

namespace QuateTec
{
	public class Module
	{
		public Module() { }
	}
}
