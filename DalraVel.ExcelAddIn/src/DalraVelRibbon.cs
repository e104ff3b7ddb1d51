using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Office = Microsoft.Office.Core;

namespace DalraVel.ExcelAddIn
{
    /// <summary>
    /// The SkuGallery tab and the optional group on the Home tab, from the DalraVelRibbon.xml
    /// resource. Excel calls the callbacks the XML names; it asks for a label again only after the
    /// control is invalidated, which RefreshIndexStatus and RefreshHomeGroup do.
    /// </summary>
    [ComVisible(true)]
    public class DalraVelRibbon : Office.IRibbonExtensibility
    {
        private const string RibbonResource = "DalraVel.ExcelAddIn.DalraVelRibbon.xml";

        private static Office.IRibbonUI ribbon;
        /// <summary>Excel's thread, where the ribbon is invalidated; status changes arrive from background threads.</summary>
        private static SynchronizationContext ribbonContext;

        public string GetCustomUI(string ribbonID)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(RibbonResource))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public void Ribbon_Load(Office.IRibbonUI ribbonUI)
        {
            ribbon = ribbonUI;
            ribbonContext = SynchronizationContext.Current;
        }

        public stdole.IPictureDisp LoadImage(string imageId)
        {
            return RibbonImageLoader.Load(imageId);
        }

        public void OnAction(Office.IRibbonControl control)
        {
            switch (control.Id)
            {
                case "photosButton":
                    AddInActions.OpenPhotoFromActiveCell();
                    break;
                case "searchButton":
                    AddInActions.OpenSearch();
                    break;
                case "homePhotosButton":
                    AddInActions.OpenSearchFromActiveCellOrPrompt();
                    break;
                case "reindexButton":
                    AddInActions.ReindexPhotos();
                    break;
                case "reportButton":
                    AddInActions.CreatePhotoReport();
                    break;
                case "settingsButton":
                    AddInActions.LaunchViewerTool("--settings", "Settings");
                    break;
                case "licenseButton":
                    AddInActions.LaunchViewerTool("--license", "License");
                    break;
                case "aboutButton":
                    AddInActions.LaunchViewerTool("--about", "About");
                    break;
                case "guideButton":
                    AddInActions.OpenUserGuide();
                    break;
            }
        }

        public string GetLabel(Office.IRibbonControl control)
        {
            switch (control.Id)
            {
                case "indexPrimaryStatus":
                    return AddInActions.IndexPrimaryStatusText;
                case "indexSecondaryStatus":
                    return AddInActions.IndexSecondaryStatusText;
                case "reportPrimaryStatus":
                    return AddInActions.ReportPrimaryStatusText;
                case "reportSecondaryStatus":
                    return AddInActions.ReportSecondaryStatusText;
                case "homePhotosGroup":
                    return AddInSettings.ResolveHomeTabGroupLabel(AddInSettings.Load().HomeTabGroupLabel);
                case "homePhotosButton":
                    return AddInSettings.ResolveHomeTabButtonLabel(AddInSettings.Load().HomeTabButtonLabel);
                default:
                    return string.Empty;
            }
        }

        public string GetSupertip(Office.IRibbonControl control)
        {
            return AddInActions.IndexStatusText;
        }

        public bool GetVisible(Office.IRibbonControl control)
        {
            return AddInSettings.Load().ShowSearchOnHomeTab;
        }

        /// <summary>The index and report status lines.</summary>
        public static void RefreshIndexStatus()
        {
            Invalidate("indexPrimaryStatus", "indexSecondaryStatus", "reindexButton", "reportPrimaryStatus", "reportSecondaryStatus");
        }

        public static void RefreshHomeGroup()
        {
            Invalidate("homePhotosGroup", "homePhotosButton");
        }

        private static void Invalidate(params string[] controlIds)
        {
            Office.IRibbonUI ui = ribbon;
            if (ui == null)
            {
                return;
            }
            SendOrPostCallback invalidate = delegate
            {
                try
                {
                    foreach (string id in controlIds)
                    {
                        ui.InvalidateControl(id);
                    }
                }
                catch (Exception)
                {
                    // A ribbon that is gone (Excel closing) has nothing left to refresh.
                }
            };
            SynchronizationContext context = ribbonContext;
            if (context == null || context == SynchronizationContext.Current)
            {
                invalidate(null);
            }
            else
            {
                context.Post(invalidate, null);
            }
        }
    }
}
