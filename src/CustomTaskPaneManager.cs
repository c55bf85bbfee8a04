/*
 * Keeps one Office custom task pane per Excel workbook, with the workbook's name stored in the
 * Name of the control the pane hosts. ShowTaskPane finds or creates the pane for the active
 * workbook. It then unwraps the ElementHost inside that control to reach the WPF
 * BaseCustomTaskPane and adds the given control to it under a localized title. The switch, hide,
 * delete, visibility and tab lookups all find panes by comparing that stored Name with a workbook
 * name. Every method works on the add-in's shared ExcelCustomTaskPanes collection reached through
 * ThisAddIn.Instance.
 */
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using SAS.FM.ExcelAddin;
using System;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows.Controls;
using Excel = Microsoft.Office.Interop.Excel;

namespace PririTor
{
    public static class CustomTaskPaneManager
    {
        /// <summary>
        /// Titles come from the PririTor.Translate resources in the executing assembly, and
        /// GetString returns null for a key that is not there.
        /// </summary>
        static ResourceManager resourceManager = new System.Resources.ResourceManager("PririTor.Translate", Assembly.GetExecutingAssembly());

        /// <summary>
        /// The pane is matched by the active workbook's name, not by activeWindow, so the pane is
        /// created only on the first call for a workbook. Every call then passes control to
        /// BaseCustomTaskPane.Add with the title of taskPaneType.
        /// </summary>
        public static void ShowTaskPane(UserControl control, CustomTaskPaneType taskPaneType, Excel.Window activeWindow)
        {
            var activeWorkbookName = ((Excel._Workbook)((Excel._Application)activeWindow.Application).ActiveWorkbook).Name;

            var customTaskPaneCollection = ThisAddIn.Instance.ExcelCustomTaskPanes;
            Microsoft.Office.Tools.CustomTaskPane customTaskPane = null;
            if (customTaskPaneCollection != null)
                customTaskPane = customTaskPaneCollection.FirstOrDefault(i => (i.Control as CustomTaskPaneUserControl).Name == activeWorkbookName);

            if (customTaskPane == null)
            {
                var baseCustomTaskPane = new BaseCustomTaskPane();
                var customTaskPaneUserControl = WPFDialog.GetWPFControlWithinContainer<CustomTaskPaneUserControl>(baseCustomTaskPane);
                // This Name is the key that every other method here uses to find the workbook's
                // pane.
                customTaskPaneUserControl.Name = activeWorkbookName;

                // The pane's own title always comes from the BaseCustomTaskPane type, and
                // taskPaneType only titles the inner tab added below.
                customTaskPane = ThisAddIn.Instance.ExcelCustomTaskPanes.Add(customTaskPaneUserControl, GetCustomTaskPaneNameFromType(CustomTaskPaneType.BaseCustomTaskPane), activeWindow);
                customTaskPane.DockPositionRestrict = Microsoft.Office.Core.MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNoHorizontal;
                // This handler is attached only to newly created panes, but whenever it fires it
                // updates every pane in the collection.
                customTaskPane.VisibleChanged += customTaskPane_VisibleChanged;
                customTaskPane.Width = 500;
            }

            if (customTaskPane != null)
            {
                customTaskPane.Visible = true;

                // The first child must be an ElementHost whose Child is a BaseCustomTaskPane, and
                // if either check fails the control is not added and nothing is reported.
                var customTaskPaneUserControl = customTaskPane.Control.Controls[0];
                if (customTaskPaneUserControl is System.Windows.Forms.Integration.ElementHost)
                {
                    var elementHost = customTaskPaneUserControl as System.Windows.Forms.Integration.ElementHost;
                    if (elementHost != null)
                    {
                        var customTaskPaneControl = elementHost.Child as BaseCustomTaskPane;
                        if (customTaskPaneControl != null)
                        {
                            customTaskPaneControl.Add(control, GetCustomTaskPaneNameFromType(taskPaneType));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hides every pane whose control Name differs and shows the one that matches, so with
        /// panes for Book1 and Book2, switching to Book2 hides Book1's pane. If nothing matches,
        /// all panes end up hidden, and if several match, only the last is shown while the earlier
        /// ones keep their state.
        /// </summary>
        public static void SwitchTaskPaneForWorkbook(string workbookName)
        {
            if (ThisAddIn.Instance == null)
            {
                return;
            }

            var customTaskPaneCollection = ThisAddIn.Instance.ExcelCustomTaskPanes;
            if (customTaskPaneCollection == null)
            {
                return;
            }

            Microsoft.Office.Tools.CustomTaskPane newTaskPaneToShow = null;
            foreach (Microsoft.Office.Tools.CustomTaskPane item in customTaskPaneCollection)
            {
                // Unlike the other lookups, this reads Control.Name without casting, so it works
                // for any control type.
                if (item.Control.Name == workbookName)
                {
                    newTaskPaneToShow = item;
                }
                else
                {
                    item.Visible = false;
                }
            }

            if (newTaskPaneToShow != null)
            {
                newTaskPaneToShow.Visible = true;
            }
        }

        /// <summary>
        /// Delete the customTaskPane when a workbook is closed
        /// </summary>
        public static void DeleteTaskPane(string workbookName)
        {
            // Blank names return at once, so a pane keyed by an empty Name can't be removed
            // through this method.
            if (string.IsNullOrWhiteSpace(workbookName))
            {
                return;
            }

            if (ThisAddIn.Instance == null)
            {
                return;
            }

            var customTaskPaneCollection = ThisAddIn.Instance.ExcelCustomTaskPanes;
            if (customTaskPaneCollection == null)
            {
                return;
            }

            var taskPaneToRemove = customTaskPaneCollection.FirstOrDefault(i => (i.Control as CustomTaskPaneUserControl).Name == workbookName);
            if (taskPaneToRemove == null)
            {
                return;
            }

            // The result of Remove only feeds the debug message and changes nothing else.
            var success = customTaskPaneCollection.Remove(taskPaneToRemove);

            Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("Task pane for workbook " + workbookName + " was " + (success ? "" : "NOT ") + " removed.", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG);
        }

        /// <summary>
        /// Returns null when there is no add-in instance, no pane matches the workbook, or the
        /// hosted child is not a BaseCustomTaskPane. The unwrapping is the same as in ShowTaskPane.
        /// </summary>
        public static BaseCustomTaskPane GetBaseCustomTaskPane(Excel.Workbook workbook) 
        {
            if (ThisAddIn.Instance == null)
            {
                return null;
            }
            var customTaskPaneCollection = ThisAddIn.Instance.ExcelCustomTaskPanes;
            Microsoft.Office.Tools.CustomTaskPane customTaskPane = null;
            if (customTaskPaneCollection != null)
                customTaskPane = customTaskPaneCollection.FirstOrDefault(i => (i.Control as CustomTaskPaneUserControl).Name == workbook.Name);
            if (customTaskPane != null)
            {
                var customTaskPaneUserControl = customTaskPane.Control.Controls[0];
                if (customTaskPaneUserControl is System.Windows.Forms.Integration.ElementHost)
                {
                    var elementHost = customTaskPaneUserControl as System.Windows.Forms.Integration.ElementHost;
                    if (elementHost != null)
                    {
                        var customTaskPaneControl = elementHost.Child as BaseCustomTaskPane;
                        return customTaskPaneControl;
                    }
                }
            }
            return null;
        }

        public static T GetTab<T>(Excel.Workbook workbook) where T : UserControl
        {
            // When the workbook has no pane, this gives null and GetTab returns null without
            // asking any tab.
            BaseCustomTaskPane baseTabCtr = GetBaseCustomTaskPane(workbook);

            if (baseTabCtr != null)
                return baseTabCtr.GetTab<T>();
            return null;
        }

        /// <summary>
        /// Does not check ThisAddIn.Instance for null, unlike its siblings. The pane stays in the
        /// collection, so ShowTaskPane or SwitchTaskPaneForWorkbook can show it again.
        /// </summary>
        public static void HideCustomTaskPane(Excel.Workbook workbook)
        {
            var customTaskPaneCollection = ThisAddIn.Instance.ExcelCustomTaskPanes;
            if (customTaskPaneCollection != null)
                foreach (var item in customTaskPaneCollection)
                {
                    if (item.Control.Name == workbook.Name)
                    {
                        item.Visible = false;
                    }
                }
        }

        public static CustomTaskPaneVisibility GetCustomTaskPaneVisibility(Excel.Workbook workbook)
        {
            if (ThisAddIn.Instance == null)
            {
                return CustomTaskPaneVisibility.Unavailable;
            }
            var customTaskPaneCollection = ThisAddIn.Instance.ExcelCustomTaskPanes;
            Microsoft.Office.Tools.CustomTaskPane customTaskPane = null;
            if (customTaskPaneCollection != null)
                customTaskPane = customTaskPaneCollection.FirstOrDefault(i => (i.Control as CustomTaskPaneUserControl).Name == workbook.Name);
            if (customTaskPane != null)
            {
                // A pane that exists reports Hidden or Visible from its own Visible flag, and
                // Unavailable is kept for a missing add-in instance or no matching pane.
                if (!customTaskPane.Visible) 
                    return CustomTaskPaneVisibility.Hidden;
                return CustomTaskPaneVisibility.Visible;
            }

            return CustomTaskPaneVisibility.Unavailable;
        }

        //To solve the issue of Systems.Windows.Form versus Systems.Window.Controls.Control
        //We have to explicitly set the Control.Visible to the CustomTaskPane.Visible
        public static void customTaskPane_VisibleChanged(object o, EventArgs e)
        {
            // Copies each pane's Visible onto its hosted control for every pane, not only the
            // sender. An exception on one pane is swallowed so the rest still update.
            var customTaskPaneCollection = ThisAddIn.Instance.ExcelCustomTaskPanes;
            if (customTaskPaneCollection != null)
                foreach (var ctp in customTaskPaneCollection)
                {
                    try
                    {
                        ctp.Control.Visible = ctp.Visible;
                    }
                    catch (Exception) { }
                }
        }

        /// <summary>
        /// A CustomTaskPaneType value without a case here throws, so a new type needs a case before
        /// ShowTaskPane is called with it.
        /// </summary>
        private static string GetCustomTaskPaneNameFromType(CustomTaskPaneType customTaskPaneType) 
        {
            switch (customTaskPaneType)
            {
                case CustomTaskPaneType.Comments:
                    {
                        return resourceManager.GetString("CommentTitle");
                    }
                case CustomTaskPaneType.DataValidation:
                    {
                        return resourceManager.GetString("CheckValidationTitle");
                    }
                case CustomTaskPaneType.BaseCustomTaskPane:
                    {
                        return resourceManager.GetString("SASFinancialManagementTitle");
                    }
                default:
                    {
                        throw new Exception("A name has not been defined for this custom task pane type");
                    }
            }
        }
    }
}
