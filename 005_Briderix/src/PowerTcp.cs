using System.Globalization;
using System.Resources;
using System.Reflection;


	internal class PowerTcp
	{
		internal PowerTcp()
		{   }

		/// <summary>
		/// Looks up the Strings resource embedded in this assembly.
		/// </summary>
		static System.Resources.ResourceManager RM = new System.Resources.ResourceManager("Briderix.Sockets.Strings", typeof(PowerTcp).Assembly);


		internal static string GetString(string key)
		{   
			try
			{   
				return RM.GetString(key, CultureInfo.CurrentCulture);
			}
			catch
			{
				// If the lookup throws, the key itself is returned in place of the text.
				return key;
			}
		}   

	}
