/*
 * Declares a COM-visible interface with a fixed GUID. It lets error event data hand its Exception
 * to COM callers through dispatch ID 1.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LandeDex
{
    #region Interface IErrorEventArgs
    [Guid("F964FAC4-E250-48ab-8D74-AA4F1053704D")]
    public interface IErrorEventArgs
    {
        [DispId(1)]
        [Description("Provides data for the Error event.")]
        System.Exception GetException();
    }
    #endregion
}
