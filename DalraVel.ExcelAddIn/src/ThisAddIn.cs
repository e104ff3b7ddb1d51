using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using DalraVel.Core;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace DalraVel.ExcelAddIn
{
    /// <summary>
    /// Starts and stops the add-in in Excel, and owns what lives in Excel's window: the photo task
    /// pane, the cell context-menu item and the F4 shortcut.
    /// </summary>
    public sealed partial class ThisAddIn
    {
        private const string ContextMenuTag = "DalraVel.ShowPhotos";

        private Microsoft.Office.Tools.CustomTaskPane photoPane;
        private PhotoPaneHost photoPaneHost;
        private Office.CommandBarButton contextMenuButton;
        private IntPtr keyboardHook;
        /// <summary>Held for as long as the hook is set, so the delegate Windows calls is not collected.</summary>
        private NativeMethods.HookProc keyboardProc;
        private object lastLookupSheet;
        private int lastLookupRow;

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            // Excel's thread has no synchronization context until a form control exists; the
            // background reindex and report post their results back through it.
            if (SynchronizationContext.Current == null)
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            }
            // Excel runs no Windows Forms message loop of its own: when the outermost modal loop
            // (any message box) ends, Windows Forms would swap this context for a plain one that
            // posts to the thread pool. Turned off, it leaves this one for the thread's life.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            AddInActions.Startup();
            Text.Use(AddInSettings.Load().Language);
            RunPart(ApplyTaskPaneSettings, "photo panel");
            RunPart(ApplyContextMenuSettings, "context menu item");
            RunPart(ApplyShortcutSettings, "F4 shortcut");
            Application.SheetSelectionChange += Application_SheetSelectionChange;
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            Application.SheetSelectionChange -= Application_SheetSelectionChange;
            RunPart(AddInActions.Shutdown, "shutdown");
            if (photoPaneHost != null)
            {
                photoPaneHost.PrepareForExcelShutdown();
            }
            RemoveKeyboardHook();
        }

        protected override Office.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return new DalraVelRibbon();
        }

        /// <summary>
        /// A part that fails is logged and left out, so the rest of the add-in still starts or shuts
        /// down (where WPF cannot load, the dialogs' shutdown fails).
        /// </summary>
        private static void RunPart(Action part, string name)
        {
            try
            {
                part();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("The add-in's " + name + " failed", ex);
            }
        }

        /// <summary>
        /// Shows the pane and looks the SKU up in it. False when the pane is off in the settings or
        /// cannot be made; the caller then opens the photo window instead.
        /// </summary>
        internal bool ShowPhotoPane(string sku, bool focusSearch)
        {
            if (!AddInSettings.Load().UseTaskPane || !EnsurePhotoPane())
            {
                return false;
            }
            photoPane.Visible = true;
            if (!string.IsNullOrEmpty(sku))
            {
                photoPaneHost.RequestLookup(sku);
            }
            if (focusSearch)
            {
                photoPaneHost.FocusSearch();
            }
            return true;
        }

        internal void ApplyTaskPaneSettings()
        {
            AddInSettings settings = AddInSettings.Load();
            if (!settings.UseTaskPane)
            {
                if (photoPane != null)
                {
                    photoPane.Visible = false;
                }
                return;
            }
            if (!EnsurePhotoPane())
            {
                return;
            }
            // Docked at the top or bottom the pane's height is set and its photos run across;
            // docked at a side its width is set.
            bool horizontal = settings.PaneDock == "Top" || settings.PaneDock == "Bottom";
            photoPane.DockPosition = settings.PaneDock == "Left" ? Office.MsoCTPDockPosition.msoCTPDockPositionLeft
                : settings.PaneDock == "Top" ? Office.MsoCTPDockPosition.msoCTPDockPositionTop
                : settings.PaneDock == "Bottom" ? Office.MsoCTPDockPosition.msoCTPDockPositionBottom
                : Office.MsoCTPDockPosition.msoCTPDockPositionRight;
            if (horizontal)
            {
                photoPane.Height = AddInSettings.NormalizePaneSize(settings.PaneHeight, 260);
            }
            else
            {
                photoPane.Width = AddInSettings.NormalizePaneSize(settings.PaneWidth, 380);
            }
            photoPaneHost.ApplyPaneLayout(horizontal);
            photoPaneHost.ApplyDisplaySettings(settings);
        }

        /// <summary>
        /// The pane is made on first need. Its view is WPF: where WPF cannot load, making it fails,
        /// the failure is logged and no pane is kept.
        /// </summary>
        private bool EnsurePhotoPane()
        {
            if (photoPane != null)
            {
                return true;
            }
            try
            {
                CreatePhotoPane();
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("Could not create the photo panel", ex);
                return false;
            }
        }

        /// <summary>
        /// Kept apart from EnsurePhotoPane so that a pane type that cannot load fails here, inside
        /// EnsurePhotoPane's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreatePhotoPane()
        {
            PhotoPaneHost host = new PhotoPaneHost();
            photoPane = CustomTaskPanes.Add(host, "SkuGallery");
            photoPaneHost = host;
            photoPane.VisibleChanged += PhotoPane_VisibleChanged;
            host.SizeSettled += PhotoPaneHost_SizeSettled;
        }

        private void PhotoPane_VisibleChanged(object sender, EventArgs e)
        {
            if (!photoPane.Visible)
            {
                photoPaneHost.PauseWhileHidden();
            }
        }

        /// <summary>
        /// A size the pane was dragged to is saved, so it opens at that size next time (the settings
        /// window keeps a size saved while it is open).
        /// </summary>
        private void PhotoPaneHost_SizeSettled(object sender, EventArgs e)
        {
            if (photoPane == null || !photoPane.Visible)
            {
                return;
            }
            AddInSettings settings = AddInSettings.Load();
            bool horizontal = photoPane.DockPosition == Office.MsoCTPDockPosition.msoCTPDockPositionTop
                || photoPane.DockPosition == Office.MsoCTPDockPosition.msoCTPDockPositionBottom;
            int size = horizontal ? photoPane.Height : photoPane.Width;
            if (AddInSettings.NormalizePaneSize(size, 0) == 0 || size == (horizontal ? settings.PaneHeight : settings.PaneWidth))
            {
                return;
            }
            if (horizontal)
            {
                settings.PaneHeight = size;
            }
            else
            {
                settings.PaneWidth = size;
            }
            settings.Save();
        }

        /// <summary>
        /// With the pane open, a selection change looks up the active cell: on any cell for the Cell
        /// trigger, only on a new row for the Row trigger, never for Manual.
        /// </summary>
        private void Application_SheetSelectionChange(object sh, Excel.Range target)
        {
            if (photoPane == null || !photoPane.Visible)
            {
                return;
            }
            AddInSettings settings = AddInSettings.Load();
            if (!settings.UseTaskPane || AddInSettings.IsManualPaneTrigger(settings.PaneLookupTrigger))
            {
                return;
            }
            Excel.Range cell = Application.ActiveCell;
            if (cell == null)
            {
                return;
            }
            if (AddInSettings.IsRowPaneTrigger(settings.PaneLookupTrigger) && sh == lastLookupSheet && cell.Row == lastLookupRow)
            {
                return;
            }
            lastLookupSheet = sh;
            lastLookupRow = cell.Row;
            photoPaneHost.RequestLookup(Convert.ToString(cell.Value2));
        }

        internal void ApplyContextMenuSettings()
        {
            if (!AddInSettings.Load().ShowContextMenuItem)
            {
                if (contextMenuButton != null)
                {
                    contextMenuButton.Click -= ContextMenuButton_Click;
                    contextMenuButton.Delete();
                    contextMenuButton = null;
                }
                return;
            }
            if (contextMenuButton != null)
            {
                return;
            }
            // Temporary: Excel drops the item when it closes, so none is left behind.
            Office.CommandBarButton button = (Office.CommandBarButton)Application.CommandBars["Cell"].Controls.Add(
                Office.MsoControlType.msoControlButton, Temporary: true);
            button.Caption = "Show photos";
            button.Tag = ContextMenuTag;
            button.BeginGroup = true;
            button.Style = Office.MsoButtonStyle.msoButtonIconAndCaption;
            try
            {
                button.Picture = RibbonImageLoader.Load("contextOpenIcon");
            }
            catch (Exception ex)
            {
                // Without its icon the item still works.
                DiagnosticLog.Error("Could not set the context menu icon", ex);
            }
            button.Click += ContextMenuButton_Click;
            contextMenuButton = button;
        }

        private void ContextMenuButton_Click(Office.CommandBarButton ctrl, ref bool cancelDefault)
        {
            AddInActions.OpenPhotoFromActiveCell();
        }

        /// <summary>
        /// F4 normally repeats Excel's last action. When the setting is on, a keyboard hook on Excel's
        /// thread takes F4 first and opens the photos of the active cell.
        /// </summary>
        internal void ApplyShortcutSettings()
        {
            if (!AddInSettings.Load().EnableF4Shortcut)
            {
                RemoveKeyboardHook();
                return;
            }
            if (keyboardHook != IntPtr.Zero)
            {
                return;
            }
            keyboardProc = OnKeyboard;
            keyboardHook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD, keyboardProc, IntPtr.Zero, NativeMethods.GetCurrentThreadId());
            if (keyboardHook == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        private void RemoveKeyboardHook()
        {
            if (keyboardHook == IntPtr.Zero)
            {
                return;
            }
            NativeMethods.UnhookWindowsHookEx(keyboardHook);
            keyboardHook = IntPtr.Zero;
            keyboardProc = null;
        }

        private IntPtr OnKeyboard(int code, IntPtr wParam, IntPtr lParam)
        {
            // lParam's two top bits are set for a release and for a held key's repeats; only the
            // first press of F4 alone counts. The action is posted so no window opens inside the
            // hook.
            if (code == 0 && wParam.ToInt32() == NativeMethods.VK_F4 && (lParam.ToInt64() & 0xC0000000L) == 0
                && Control.ModifierKeys == Keys.None)
            {
                SynchronizationContext context = SynchronizationContext.Current;
                if (context != null)
                {
                    context.Post(delegate { AddInActions.OpenPhotoFromActiveCell(); }, null);
                    return new IntPtr(1);
                }
            }
            return NativeMethods.CallNextHookEx(keyboardHook, code, wParam, lParam);
        }

        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        private static class NativeMethods
        {
            internal const int WH_KEYBOARD = 2;
            internal const int VK_F4 = 0x73;

            internal delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll", SetLastError = true)]
            internal static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

            [DllImport("user32.dll")]
            internal static extern bool UnhookWindowsHookEx(IntPtr hhk);

            [DllImport("user32.dll")]
            internal static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

            [DllImport("kernel32.dll")]
            internal static extern uint GetCurrentThreadId();
        }
    }
}
