using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalraVel.Viewer
{
    public sealed class PhotoViewerWindow : Window
    {
        public PhotoViewerWindow(ViewerOptions options)
        {
            DialogChrome.Apply(this);
            Icon = LoadAppIcon();
        }

        public void ApplyCommand(ViewerOptions options)
        {
        }

        /// <summary>
        /// foto.ico beside the program; null (the system icon) when it is missing or unreadable.
        /// </summary>
        public static ImageSource? LoadAppIcon()
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "foto.ico");
                return File.Exists(path) ? BitmapFrame.Create(new Uri(path), BitmapCreateOptions.None, BitmapCacheOption.OnLoad) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
