// Stand-in for the VSTO runtime assemblies (Microsoft.Office.Tools.Common, Microsoft.Office.Tools.Excel,
// Microsoft.Office.Tools.Ribbon, Microsoft.VisualStudio.Tools.Applications.Runtime) with only what
// the add-in uses: the add-in base type with its Startup and Shutdown, the factory, the task-pane
// collection and its panes, the ribbon collection base, and the entry-point contract through which
// the host (VSTO's loader in Excel) starts an add-in and asks it for its ribbon.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Ribbon;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    /// <summary>What the host calls, in this order: Initialize, FinishInitialization (raises Startup), RequestService, OnShutdown.</summary>
    public interface IEntryPoint
    {
        void Initialize(IServiceProvider hostContext);
        void FinishInitialization();
        object RequestService(Guid serviceGuid);
        void OnShutdown();
    }
}

namespace Microsoft.Office.Tools
{
    public interface Factory
    {
        RibbonFactory GetRibbonFactory();
        CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object hostItemProvider, string primaryCookie, string identifier, object containerComponent);
    }

    public abstract class AddInBase : Microsoft.VisualStudio.Tools.Applications.Runtime.IEntryPoint
    {
        private IServiceProvider hostContext;

        protected AddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            hostContext = serviceProvider;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected virtual void Initialize() { }
        protected virtual void FinishInitialization() { }
        protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);
        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);

        /// <summary>Overridden by an add-in with a ribbon made from XML.</summary>
        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject() => null;

        protected virtual object RequestService(Guid serviceGuid) =>
            serviceGuid == typeof(IRibbonExtensibility).GUID ? CreateRibbonExtensibilityObject() : null;

        /// <summary>The host's object (Excel's Application) for the given type.</summary>
        protected T GetHostItem<T>(Type type, string primaryCookie) => (T)hostContext.GetService(type);

        void Microsoft.VisualStudio.Tools.Applications.Runtime.IEntryPoint.Initialize(IServiceProvider context)
        {
            hostContext = context ?? hostContext;
            Initialize();
        }

        void Microsoft.VisualStudio.Tools.Applications.Runtime.IEntryPoint.FinishInitialization() => FinishInitialization();
        object Microsoft.VisualStudio.Tools.Applications.Runtime.IEntryPoint.RequestService(Guid serviceGuid) => RequestService(serviceGuid);
        void Microsoft.VisualStudio.Tools.Applications.Runtime.IEntryPoint.OnShutdown() => OnShutdown();
    }

    public class CustomTaskPaneCollection : IDisposable
    {
        private readonly List<CustomTaskPane> panes = new List<CustomTaskPane>();

        public int Count => panes.Count;

        public CustomTaskPane Add(UserControl control, string title)
        {
            var pane = new CustomTaskPane(control, title);
            panes.Add(pane);
            return pane;
        }

        public bool Remove(CustomTaskPane customTaskPane)
        {
            if (!panes.Remove(customTaskPane)) return false;
            customTaskPane.Dispose();
            return true;
        }

        public void Dispose()
        {
            foreach (var pane in panes) pane.Dispose();
            panes.Clear();
        }
    }

    /// <summary>A pane docked in Excel's window, holding the add-in's control; it starts hidden.</summary>
    public class CustomTaskPane : IDisposable
    {
        private bool visible;

        internal CustomTaskPane(UserControl control, string title)
        {
            Control = control;
            Title = title;
            DockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;
            Width = 200;
            Height = 200;
        }

        public UserControl Control { get; private set; }
        public string Title { get; private set; }
        public MsoCTPDockPosition DockPosition { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public bool Visible
        {
            get => visible;
            set
            {
                if (visible == value) return;
                visible = value;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler VisibleChanged;

        public void Dispose()
        {
            Control.Dispose();
        }
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public class RibbonFactory
    {
    }

    public abstract class RibbonCollectionBase
    {
        protected RibbonCollectionBase(RibbonFactory factory)
        {
        }
    }
}

namespace Microsoft.Office.Tools.Excel
{
    public class ApplicationFactory : Factory
    {
        private readonly RibbonFactory ribbonFactory = new RibbonFactory();

        public RibbonFactory GetRibbonFactory() => ribbonFactory;

        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object hostItemProvider, string primaryCookie, string identifier, object containerComponent) =>
            new CustomTaskPaneCollection();
    }
}

namespace Microsoft.Office.Tools.Excel.Extensions
{
    /// <summary>VSTO's GetVstoObject extensions live here; the add-in imports the namespace and calls none of them.</summary>
    public static class WorksheetExtensions
    {
    }
}
