// Stand-in for Excel itself around the stand-in object model (stubs/Office): its main window and
// UI thread, VSTO's loading of the add-in (construct ThisAddIn by name, Initialize, ribbon,
// Startup; Shutdown), Office's ribbon (the add-in's ribbon XML, its callbacks called by name, their
// answers kept until invalidated), the cell context menu, and a person who reads each modal
// dialog and closes it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Excel;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Excel = Microsoft.Office.Interop.Excel;

namespace DalraVel.ExcelHost
{
    public sealed class StandInExcel : IServiceProvider, IDisposable
    {
        private readonly List<string> messages = new List<string>();
        private readonly Dictionary<string, object> answers = new Dictionary<string, object>();
        private Form window;
        private IEntryPoint addIn;
        private object ribbon;
        private XElement ribbonXml;

        /// <summary>Starts Excel's UI thread with an empty workbook, then runs prepare on it.</summary>
        public StandInExcel(Action<Excel.Application> prepare = null)
        {
            Exception failure = null;
            using (var ready = new ManualResetEventSlim())
            {
                var thread = new Thread(() =>
                {
                    try
                    {
                        // Excel's main window: never shown, it owns the add-in's dialogs.
                        window = new Form { Text = "Excel", ShowInTaskbar = false };
                        Application = new Excel.Application(window.Handle.ToInt32());
                        Application.Workbooks.Add();
                        prepare?.Invoke(Application);
                        var reader = new System.Windows.Forms.Timer { Interval = 100 };
                        reader.Tick += delegate { CloseDialogs(); };
                        reader.Start();
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                    }
                    ready.Set();
                    if (failure == null) System.Windows.Forms.Application.Run();
                }) { IsBackground = true, Name = "Excel" };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.Wait();
            }
            if (failure != null) throw new InvalidOperationException("The stand-in Excel did not start: " + failure.Message, failure);
        }

        public Excel.Application Application { get; private set; }

        /// <summary>Called with each dialog's text and each failed ribbon callback, as they happen.</summary>
        public event Action<string> Noticed;

        /// <summary>Everything noticed so far.</summary>
        public string[] Messages
        {
            get { lock (messages) return messages.ToArray(); }
        }

        public object GetService(Type serviceType) => serviceType == typeof(Excel.Application) ? Application : null;

        public void Invoke(Action action) => window.Invoke(action);

        public T Invoke<T>(Func<T> function) => (T)window.Invoke(function);

        /// <summary>Loads the add-in as VSTO does, from the entry point's type name.</summary>
        public void StartAddIn(string entryPoint = "DalraVel.ExcelAddIn.ThisAddIn, DalraVel.ExcelAddIn")
        {
            Invoke(() =>
            {
                addIn = (IEntryPoint)Activator.CreateInstance(Type.GetType(entryPoint, true), new ApplicationFactory(), this);
                addIn.Initialize(this);
                ribbon = addIn.RequestService(typeof(IRibbonExtensibility).GUID);
                if (ribbon != null)
                {
                    ribbonXml = XElement.Parse(((IRibbonExtensibility)ribbon).GetCustomUI("Microsoft.Excel.Workbook"));
                    string onLoad = (string)ribbonXml.Attribute("onLoad");
                    if (onLoad != null) Call(onLoad, new RibbonUI(this));
                }
                addIn.FinishInitialization();
            });
        }

        /// <summary>Clicks a ribbon button: Office calls its onAction callback.</summary>
        public void Press(string controlId)
        {
            XElement button = Control(controlId);
            Invoke(() => Call((string)button.Attribute("onAction"), new RibbonControl(controlId, (string)button.Attribute("tag"))));
        }

        public string Label(string controlId) => Convert.ToString(Ask(controlId, "getLabel", "label"));

        public bool IsVisible(string controlId) => Convert.ToBoolean(Ask(controlId, "getVisible", "visible") ?? true);

        /// <summary>The ids of the ribbon's labels that an add-in fills in (its status lines).</summary>
        public IEnumerable<string> StatusLabels =>
            ribbonXml.Descendants().Where(e => e.Name.LocalName == "labelControl" && e.Attribute("getLabel") != null).Select(e => (string)e.Attribute("id"));

        /// <summary>Clicks the cell context-menu item with this tag.</summary>
        public void ClickContextItem(string tag)
        {
            Invoke(() =>
            {
                var item = Application.CommandBars["Cell"].Controls.Cast<CommandBarControl>().FirstOrDefault(c => c.Tag == tag);
                if (item == null) throw new ArgumentException("The cell context menu has no item " + tag + ".");
                item.Execute();
            });
        }

        /// <summary>Selects cells of the active sheet by address ("B2", "A2:A5").</summary>
        public void Select(string address) =>
            Invoke(() => ((Excel.Worksheet)Application.ActiveSheet).get_Range(address).Select());

        /// <summary>
        /// Waits until no ribbon status line has shown a running percentage (work in the
        /// background) for a second, then lets what that work posted to Excel's thread run.
        /// </summary>
        public void WaitWhileBusy(TimeSpan timeout)
        {
            DateTime until = DateTime.UtcNow + timeout, quietSince = DateTime.UtcNow;
            while (DateTime.UtcNow < until && DateTime.UtcNow - quietSince < TimeSpan.FromSeconds(1))
            {
                if (StatusLabels.Any(id => Label(id).EndsWith("%", StringComparison.Ordinal))) quietSince = DateTime.UtcNow;
                Thread.Sleep(100);
            }
            Invoke(() => { });
        }

        /// <summary>Excel closing: VSTO's Shutdown, then the UI thread ends.</summary>
        public void Dispose()
        {
            if (window == null) return;
            Invoke(() =>
            {
                addIn?.OnShutdown();
                System.Windows.Forms.Application.ExitThread();
            });
            window = null;
        }

        private XElement Control(string controlId) =>
            ribbonXml.Descendants().FirstOrDefault(e => (string)e.Attribute("id") == controlId)
            ?? throw new ArgumentException("The ribbon has no control " + controlId + ".");

        /// <summary>Office asks a callback once and keeps the answer until the control is invalidated.</summary>
        private object Ask(string controlId, string callback, string fixedAttribute)
        {
            XElement control = Control(controlId);
            string name = (string)control.Attribute(callback);
            if (name == null) return (string)control.Attribute(fixedAttribute);
            string key = controlId + "/" + callback;
            lock (answers)
                if (answers.TryGetValue(key, out object answer)) return answer;
            object fresh = Invoke(() => Call(name, new RibbonControl(controlId, (string)control.Attribute("tag"))));
            lock (answers) answers[key] = fresh;
            return fresh;
        }

        /// <summary>Office swallows a failing callback; here its message is noticed.</summary>
        private object Call(string callback, params object[] arguments)
        {
            try
            {
                return ribbon.GetType().GetMethod(callback).Invoke(ribbon, arguments);
            }
            catch (TargetInvocationException ex)
            {
                Notice("ribbon callback " + callback + " failed: " + ex.InnerException.Message);
                return null;
            }
        }

        private void Forget(string controlId)
        {
            lock (answers)
                foreach (string key in answers.Keys.Where(k => controlId == null || k.StartsWith(controlId + "/", StringComparison.Ordinal)).ToList())
                    answers.Remove(key);
        }

        private void CloseDialogs()
        {
            foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
            {
                if (!form.Modal || !form.Visible) continue;
                Notice("message: " + string.Join(" ", Texts(form)));
                form.Close();
            }
        }

        private static IEnumerable<string> Texts(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => (c is Label ? new[] { c.Text } : new string[0]).Concat(Texts(c)));

        private void Notice(string text)
        {
            lock (messages) messages.Add(text);
            Noticed?.Invoke(text);
        }

        private sealed class RibbonUI : IRibbonUI
        {
            private readonly StandInExcel excel;

            public RibbonUI(StandInExcel excel) => this.excel = excel;

            public void Invalidate() => excel.Forget(null);

            public void InvalidateControl(string ControlID) => excel.Forget(ControlID);
        }

        private sealed class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id, string tag)
            {
                Id = id;
                Tag = tag;
            }

            public string Id { get; private set; }
            public object Context => null;
            public string Tag { get; private set; }
        }
    }
}
