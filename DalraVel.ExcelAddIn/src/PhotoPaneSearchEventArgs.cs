/*
 * Carries a SKU search from the pane plus the ShowAll flag passed on to the lookup; a null SKU
 * becomes empty.
 */
using System;

namespace DalraVel.ExcelAddIn
{
    internal sealed class PhotoPaneSearchEventArgs : EventArgs
    {
        public PhotoPaneSearchEventArgs(string sku, bool showAll = false)
        {
            Sku = sku ?? string.Empty;
            ShowAll = showAll;
        }

        public bool ShowAll { get; private set; }

        public string Sku { get; private set; }
    }
}
