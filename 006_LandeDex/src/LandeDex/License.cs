/*
 * Validates a runtime license string and, only if validation succeeds, stores it as the runtime
 * key; any failure surfaces as a license exception wrapping the original error.
 */
using System;
using Briderix.Sockets;

namespace LandeDex {
    public class License {
        public static void Set(string runtimeLicense) {
            try {
                // Underscores are turned into slashes before validation, and this converted form
                // is what gets stored.
                string validatedLicense = runtimeLicense.Replace('_', '/');
                Briderix.Common.LicenseManager.ValidateTrialLicense(validatedLicense);
                // Reached only if validation did not throw, so a rejected string never replaces
                // the stored key.
                Briderix.Common.LicenseManager.RuntimeLicenseKey = validatedLicense;
            } catch (Exception licExc) {
                // A null argument also ends up here, because Replace throws on it.
                throw new BriderixLicenseException("License.Set(\"" + runtimeLicense + "\") has an invalid runtime License argument. Remove License.Set() from your code to enable default licensing and operate as a free 30-day trial.", licExc);
            }
        }
    }
}
