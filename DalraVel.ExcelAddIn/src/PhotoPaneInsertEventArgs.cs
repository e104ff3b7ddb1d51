/*
 * Carries the path of the photo to insert; a null path becomes an empty string.
 */
using System;

namespace DalraVel.ExcelAddIn
{
    internal sealed class PhotoPaneInsertEventArgs : EventArgs
    {
        public PhotoPaneInsertEventArgs(string photoPath)
        {
            PhotoPath = photoPath ?? string.Empty;
        }

        public string PhotoPath { get; private set; }
    }
}
