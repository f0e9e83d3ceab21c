using System.Reflection;

namespace Briderix.Common
{
	/// <summary>
	/// LicenseAccessProvider class - an internal class for splitting out sensitive licensing logic
	/// </summary>
	internal class LicenseAccessProvider
	{
		/// <summary>
		/// Returns the minor contract version.  If different in the plugin it will cause a MissingMethodException.
		/// </summary>
		internal static int GetContractVersion()
		{
			// This number must match the contract version the plugin expects; a mismatch shows up
			// there as a MissingMethodException.
			int result = 3;
			return result;
		}

		/// <summary>
		/// Returns a encoded developer license.
		/// </summary>
		internal static string GetDeveloperLicense()
		{
			// Any failure while reading the developer license gives null rather than an exception.
			try
			{
				// Get the executing assembly
				Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();

				// Return the developer license for the executing assembly
				DeveloperLicense developerLicense = new DeveloperLicense(assembly);
				return developerLicense.FullName;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Returns an activation code from a product license file.
		/// </summary>
		/// <param name="productLicense">Contents of product license file.</param>
		internal static uint GenerateActivationCode(string productLicense)
		{
			try
			{
				// Constructing the fulfillment license parses the product license; a parse failure
				// lands in the catch below.
				FulfillmentLicense fulfillmentLicense = new FulfillmentLicense(productLicense);
				return ActivationCode.Generate();
			}
			catch
			{
				// Zero means no activation code could be produced, whatever the cause.
				return 0;
			}
		}
	}
}
