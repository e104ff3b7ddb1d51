using System.Windows;

namespace DalraVel.Viewer
{
    public sealed class AboutWindow : Window
    {
        public AboutWindow()
        {
            Title = DalraVel.Core.Text.Get("about.title");
            DialogChrome.Apply(this);
            Icon = PhotoViewerWindow.LoadAppIcon();
        }
    }
}
