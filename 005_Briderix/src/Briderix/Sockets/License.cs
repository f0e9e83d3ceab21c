using System;

using Briderix.Common;

namespace Briderix.Sockets
{
    public class License
    {
        /// <summary>
        /// Throws ArgumentException for null or empty input; any other failure is rethrown as
        /// BriderixLicenseException with the original as its inner exception.
        /// </summary>
        public static void Set(string runtimeLicense)
        {
            if (string.IsNullOrEmpty(runtimeLicense))
                throw new ArgumentException("Parameter runtimeLicense must not be null or empty.", "runtimeLicense");

            try
            {
                // restore the "/" character that was removed in the generated license.cs
                // (to make the assignment to the string property)
                string newLicense = runtimeLicense.Replace('_', '/');

                // don't bother setting if the value is unchanged
                if (newLicense == LicenseManager.RuntimeLicenseKey)
                    return;

                // validate the incoming license with the known value
                LicenseManager.ValidateTrialLicense(newLicense);

                // store the validated license
                LicenseManager.RuntimeLicenseKey = newLicense;
            }
            catch (Exception e) when (!(e is BriderixLicenseException))
            {
                // The message includes the license text as it was passed, before '_' is replaced
                // with '/'.
                throw new BriderixLicenseException(
                    $"License.Set(\"{runtimeLicense}\") has an invalid runtime License argument. " +
                    "Remove License.Set() from your code to enable default licensing and operate as a free 30-day trial.",
                    e);
            }
        }
    }
}
