namespace DalraVel.ExcelAddIn
{
    using System;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;
    using Excel = Microsoft.Office.Interop.Excel;
    using Office = Microsoft.Office.Core;
    using Microsoft.Office.Tools.Excel.Extensions;
    using System.CodeDom.Compiler;
    using Microsoft.Office.Tools;
    using Microsoft.Office.Tools.Excel;
    
    
    /// <summary>
    /// Represents the globally available members of the Visual Studio Tools for Office
    /// programming model. These members provide access to the application and workbook
    /// that hosts a VSTO add-in or document-level customization. This type and its
    /// members are intended for advanced scenarios, such as working with VSTO document
    /// caching and working with multiple hosts for an add-in.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "18.0.0.0")]
    internal sealed class Globals
    {
        /// <summary>
        /// Each field stays null until its first assignment; readers see null before then.
        /// </summary>
        private static global::DalraVel.ExcelAddIn.ThisAddIn _ThisAddIn;
        
        private static global::Microsoft.Office.Tools.Excel.ApplicationFactory _factory;
        
        private static global::DalraVel.ExcelAddIn.ThisRibbonCollection _ThisRibbonCollection;
        
        /// <summary>
        /// Private so the type is only a holder of static members and is never instantiated.
        /// </summary>
        private Globals()
        {
        }
        
        internal static global::DalraVel.ExcelAddIn.ThisAddIn ThisAddIn
        {
            get
            {
                return global::DalraVel.ExcelAddIn.Globals._ThisAddIn;
            }
            set
            {
                // Set-once rule: the first assignment wins and every later one throws, so no code
                // can swap the running add-in after startup. Assigning null while unset leaves it
                // unset, so a later assignment still succeeds.
                if ((global::DalraVel.ExcelAddIn.Globals._ThisAddIn == null))
                {
                    global::DalraVel.ExcelAddIn.Globals._ThisAddIn = value;
                }
                else
                {
                    throw new global::System.NotSupportedException();
                }
            }
        }
        
        internal static global::Microsoft.Office.Tools.Excel.ApplicationFactory Factory
        {
            get
            {
                return global::DalraVel.ExcelAddIn.Globals._factory;
            }
            set
            {
                // Same set-once rule as ThisAddIn. Ribbons reads this factory lazily, so replacing
                // it after the ribbons were built would leave them tied to the old one.
                if ((global::DalraVel.ExcelAddIn.Globals._factory == null))
                {
                    global::DalraVel.ExcelAddIn.Globals._factory = value;
                }
                else
                {
                    throw new global::System.NotSupportedException();
                }
            }
        }
        
        internal static global::DalraVel.ExcelAddIn.ThisRibbonCollection Ribbons
        {
            get
            {
                if ((global::DalraVel.ExcelAddIn.Globals._ThisRibbonCollection == null))
                {
                    // Built on first read and then kept, so Factory must already be set before
                    // Ribbons is first read; with a null factory this line throws a
                    // NullReferenceException, and since nothing is cached the next read tries
                    // again.
                    global::DalraVel.ExcelAddIn.Globals._ThisRibbonCollection = new ThisRibbonCollection(global::DalraVel.ExcelAddIn.Globals._factory.GetRibbonFactory());
                }
                return global::DalraVel.ExcelAddIn.Globals._ThisRibbonCollection;
            }
        }
    }
}
