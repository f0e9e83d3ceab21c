/*
 * Declares a COM-visible licensing interface with a fixed GUID. Create returns a runtime license
 * string and Set applies a key. The DispId values give both methods stable dispatch numbers, so
 * late-bound COM callers keep working only while those numbers stay unchanged.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace LandeDex
{
    #region public interface IComLicense
    [Guid("D3131BE9-7A7B-40A4-A299-9A2B53D274BA")]
    [Description("Provides a manual mechanism for component licensing.")]
    public interface IComLicense
    {
        [DispId(1)]
        [Description("Used to explicitly create a runtime license string. Only necessary for creating an Extended Distribution license.")]
        string Create();

        [DispId(2)]
        [Description("Used to set the runtime license before product classes are used. Precludes deployment of the Briderix.{product}.lic file.")]
        void Set(string licenseKey);
    }
    #endregion public interface IComLicense
}
