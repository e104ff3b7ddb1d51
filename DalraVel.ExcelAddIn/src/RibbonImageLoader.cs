/*
 * Turns ribbon image IDs into pictures. GetIconFileName maps each known ID to a PNG name,
 * LoadBitmap finds the embedded resource ending in that name and returns an independent copy, and
 * Load converts it to the COM IPictureDisp type. Unknown IDs, missing resources and null streams
 * all yield null.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DalraVel.ExcelAddIn
{
    internal static class RibbonImageLoader
    {
        public static stdole.IPictureDisp Load(string imageId)
        {
            Bitmap bitmap = LoadBitmap(imageId);
            if (bitmap == null) return null;
            // The converter receives a clone and makes its own picture from it, so the clone and
            // the bitmap from LoadBitmap are both disposed here.
            using (bitmap) using (Image clone = (Image)bitmap.Clone()) return ToPictureDisp(clone);
        }

        public static Bitmap LoadBitmap(string imageId)
        {
            string fileName = GetIconFileName(imageId);
            if (string.IsNullOrEmpty(fileName)) return null;
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            foreach (string name in assembly.GetManifestResourceNames())
            {
                // The leading dot makes this a whole-name match, so a resource ending in
                // xsettings.png does not match settings.png; the first match wins.
                if (!name.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase))
                    continue;
                using (Stream stream = assembly.GetManifestResourceStream(name)) {
                    if (stream == null) return null;
                    // The clone is independent of the stream, which a GDI+ bitmap loaded from it
                    // would otherwise need kept open; the stream and source are disposed on
                    // return.
                    using (Bitmap source = new Bitmap(stream))
                        return (Bitmap)source.Clone();
                }
            }
            return null;
        }

        public static stdole.IPictureDisp ToPictureDisp(Image image)
            => PictureConverter.ToPictureDisp(image);

        private static string GetIconFileName(string imageId)
        {
            switch (imageId)
            {
                case "homeGalleryIcon":
                    return "home-gallery.png";
                case "searchSkuIcon":
                    return "search-sku.png";
                case "reindexIcon":
                    return "reindex.png";
                case "settingsIcon":
                    return "settings.png";
                case "licenseIcon":
                    return "license.png";
                case "aboutIcon":
                    return "about.png";
                case "guideIcon":
                    return "guide.png";
                case "reportIcon":
                    return "report.png";
                case "contextOpenIcon":
                    return "context-open.png";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Subclassing AxHost reaches its protected static GetIPictureDispFromPicture; the private
        /// constructor means no instance is ever made.
        /// </summary>
        private sealed class PictureConverter : AxHost
        {
            private PictureConverter() : base(null) { }
            public static stdole.IPictureDisp ToPictureDisp(Image image) =>
                (stdole.IPictureDisp)GetIPictureDispFromPicture(image);
        }
    }
}
