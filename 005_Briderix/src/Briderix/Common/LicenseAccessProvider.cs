using System.Reflection;

namespace Briderix.Common
{
	/// <summary>
	/// Class responsible for providing calling code with access to licensing core methods.
	/// </summary>
	class LicenseAccessProvider
	{
        /// <summary>
        /// Fixed contract version reported to calling code.
        /// </summary>
        internal static int GetContractVersion()
        {
            return 3;
        }

        /// <summary>
        /// Returns null on any failure, so callers cannot tell a missing license from a read error.
        /// </summary>
        internal static string GetDeveloperLicense()
        {
            try
            {
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                LicenseCore.AssemblyLicense assemblyLicense = new LicenseCore.AssemblyLicense(executingAssembly);

                return assemblyLicense.ReadDeveloperLicense();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Any exception, including a malformed product license, yields 0 instead of throwing.
        /// </summary>
        internal static uint GenerateActivationCode(string productLicense)
        {
            try
            {
                LicenseCore.ProductLicense license = new LicenseCore.ProductLicense(productLicense);

                return LicenseManager.ComputeActivationCode();
            }
            catch
            {
                return 0;
            }
        }
	}
}
