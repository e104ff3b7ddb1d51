/*
 * Shows the Windows Forms folder browser behind a small WPF-style API, parenting it to a WPF
 * window through that window's native handle. FolderName changes only when the user confirms with
 * OK.
 */
using System.Windows;
using System.Windows.Forms;

namespace Microsoft.Win32;

internal sealed class OpenFolderDialog
{
    public string Title { get; set; } = "";
    public string InitialDirectory { get; set; } = "";
    public string FolderName { get; private set; } = "";

    public bool? ShowDialog(Window owner)
    {
        using var dialog = new FolderBrowserDialog { Description = Title, SelectedPath = InitialDirectory };
        // EnsureHandle creates the native handle even if the owner has not been shown yet, so the
        // browser always gets a real owner.
        var handle = new System.Windows.Interop.WindowInteropHelper(owner).EnsureHandle();
        if (dialog.ShowDialog(new Owner(handle)) != DialogResult.OK) return false;
        FolderName = dialog.SelectedPath;
        return true;
    }

    private sealed class Owner(nint handle) : IWin32Window
    {
        public nint Handle { get; } = handle;
    }
}
