using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Briderix.Common;
using LandeDex;

namespace LandeDex
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("561F682F-D094-4958-93DC-8263D2C9348D")]
    public class ComLicense : IComLicense
    {
        public string Create()
        {
            var devlicense = LicenseManager.GetDevLicense();
            var activationCode = LicenseManager.GetMachineId();
            var productName = devlicense.IsProPackage() ? System.Reflection.Assembly.GetCallingAssembly().GetName().Name : LicenseManager.GetProductName();
            return LicenseManager.CreateRuntimeLicense(activationCode, productName);
        }

        public void Set(string runtimeLicense)
        {
            License.Set(runtimeLicense);
        }
    }
}
