using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Briderix.Common;
using LandeDex;

namespace LandeDex
{
    /// <summary>
    /// ClassInterfaceType.None means COM clients bind only through IComLicense.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("561F682F-D094-4958-93DC-8263D2C9348D")]
    public class ComLicense : IComLicense
    {
        public string Create()
        {
            // The runtime licence of this machine's licence file (the trial's, or the developer
            // licence's), as the built licensing reads it.
            return LicenseManager.GetRuntimeLicense();
        }

        public void Set(string runtimeLicense)
        {
            // Hands the runtime licence string to License.Set unchanged.
            License.Set(runtimeLicense);
        }
    }
}
