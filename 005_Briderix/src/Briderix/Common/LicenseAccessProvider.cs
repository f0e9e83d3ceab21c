/*
 * Passes licensing calls through under a fixed contract number. Failures come back as null or
 * zero, never as exceptions, so callers must check for those values.
 */
using System.Reflection;

namespace Briderix.Common
{
	/// <summary>
	/// Class responsible for providing calling code with access to licensing core methods.
	/// </summary>
	class LicenseAccessProvider
	{
        internal static int GetContractVersion()
        {
            return 3;
        }

        internal static string GetDeveloperLicense()
        {
            try
            {
                return LicenseManager.GetRuntimeLicense();
            }
            catch
            {
                return null;
            }
        }

        internal static uint GenerateActivationCode(string productLicense)
        {
            try
            {
                RuntimeLicense license = new RuntimeLicense(productLicense);

                // If the code is not a valid uint, or anything above throws, the catch returns 0.
                return uint.Parse(RuntimeLicenseData.GenerateActivationCode());
            }
            catch
            {
                return 0;
            }
        }
	}
}
