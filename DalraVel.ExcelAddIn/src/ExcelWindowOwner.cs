using System;
using System.Windows.Forms;

namespace DalraVel.ExcelAddIn
{
    /// <summary>
    /// Excel's main window as the owner of a dialog, so the dialog stays in front of Excel.
    /// </summary>
    internal sealed class ExcelWindowOwner : IWin32Window
    {
        private ExcelWindowOwner(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; private set; }

        /// <summary>
        /// Null when the add-in has not started or Excel gives no window handle.
        /// </summary>
        public static ExcelWindowOwner FromCurrentApplication()
        {
            ThisAddIn addIn = Globals.ThisAddIn;
            if (addIn == null || addIn.Application == null)
            {
                return null;
            }
            int handle = addIn.Application.Hwnd;
            return handle == 0 ? null : new ExcelWindowOwner(new IntPtr(handle));
        }
    }
}
