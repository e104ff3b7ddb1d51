// Stand-in for Office's shared type library (office.dll: Microsoft.Office.Core) and for OLE's
// stdole.dll, with only the members the add-in calls: the ribbon's callback contract, the command
// bars that hold the cell context menu, and the tri-state and dock enums.
using System.Collections;
using System.Collections.Generic;

namespace stdole
{
    /// <summary>Stands in for OLE's picture interface (an image handed to Office).</summary>
    public interface IPictureDisp
    {
    }
}

namespace Microsoft.Office.Core
{
    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0,
        msoCTrue = 1,
        msoTriStateMixed = -2,
        msoTriStateToggle = -3
    }

    public enum MsoCTPDockPosition
    {
        msoCTPDockPositionLeft = 0,
        msoCTPDockPositionTop = 1,
        msoCTPDockPositionRight = 2,
        msoCTPDockPositionBottom = 3,
        msoCTPDockPositionFloating = 4
    }

    public enum MsoControlType
    {
        msoControlButton = 1
    }

    public enum MsoButtonStyle
    {
        msoButtonAutomatic = 0,
        msoButtonIcon = 1,
        msoButtonCaption = 2,
        msoButtonIconAndCaption = 3
    }

    /// <summary>Office asks an add-in for its ribbon XML through this.</summary>
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    /// <summary>Handed to the ribbon's onLoad callback; invalidating makes Office ask the callbacks again.</summary>
    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    /// <summary>The control a ribbon callback is called for.</summary>
    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
        string Tag { get; }
    }

    public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

    /// <summary>Excel's command bars by name; "Cell" is the cell context menu.</summary>
    public class CommandBars
    {
        private readonly Dictionary<string, CommandBar> bars = new Dictionary<string, CommandBar>();

        public CommandBar this[object Index]
        {
            get
            {
                string name = (string)Index;
                CommandBar bar;
                if (!bars.TryGetValue(name, out bar)) bars.Add(name, bar = new CommandBar(name));
                return bar;
            }
        }
    }

    public class CommandBar
    {
        internal CommandBar(string name)
        {
            Name = name;
            Controls = new CommandBarControls();
        }

        public string Name { get; private set; }
        public CommandBarControls Controls { get; private set; }
    }

    public class CommandBarControls : IEnumerable
    {
        internal readonly List<CommandBarControl> items = new List<CommandBarControl>();

        /// <summary>Only buttons are made; Temporary controls go when Excel closes (nothing here outlives the process).</summary>
        public CommandBarControl Add(object Type = null, object Id = null, object Parameter = null, object Before = null, object Temporary = null)
        {
            var control = new CommandBarButton(this);
            if (Before is int before && before >= 1 && before <= items.Count) items.Insert(before - 1, control);
            else items.Add(control);
            return control;
        }

        public int Count => items.Count;

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class CommandBarControl
    {
        private readonly CommandBarControls owner;

        internal CommandBarControl(CommandBarControls owner)
        {
            this.owner = owner;
            Visible = true;
        }

        public string Caption { get; set; }
        public string Tag { get; set; }
        public bool Visible { get; set; }
        public bool BeginGroup { get; set; }

        public void Delete()
        {
            owner.items.Remove(this);
        }

        /// <summary>Runs the control as a click would.</summary>
        public virtual void Execute()
        {
        }
    }

    public class CommandBarButton : CommandBarControl
    {
        internal CommandBarButton(CommandBarControls owner) : base(owner)
        {
        }

        public stdole.IPictureDisp Picture { get; set; }
        public MsoButtonStyle Style { get; set; }

        public event _CommandBarButtonEvents_ClickEventHandler Click;

        public override void Execute()
        {
            bool cancelDefault = false;
            Click?.Invoke(this, ref cancelDefault);
        }
    }
}
