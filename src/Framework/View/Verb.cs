// Client framework (Com.Sas.Ses.OfficeIntegration.View): verbs, the menu, ribbon and context-menu commands that
// controllers offer: name, ribbon tag, command id, parent menu and the delegate that performs them.
using System.Collections.Generic;

namespace Com.Sas.Ses.OfficeIntegration.View
{
    /// <summary>Performs a verb at a row and column (of the sheet or of the view) with the verb's user info.</summary>
    public delegate void verbFunction(int row, int column, object userInfo);

    public enum verbType
    {
        TYPE_NORMAL,
        TYPE_CASCADE,
        TYPE_CHECK
    }

    public class Verb
    {
        /// <summary>The menu a verb is listed under.</summary>
        public enum parentMenu
        {
            Top, PARENT_TABLE_MENU, PARENT_DIMENSION_MENU, PARENT_CELL_MENU, PARENT_SORT_MENU, PARENT_DETAIL_MENU,
            etlTab, ribbonOnly, Help, cellRMB, viewRMB, tools, analytics, dataFilters, protection, hold,
            supplementalGroup, Edit, Members, Tools, Insert, Sort
        }

        public string name;
        public verbFunction act;
        public string tag;
        public int id;
        public bool enabled = true;
        public object userInfo;
        public bool requiresWorkBook = true;
        public parentMenu ParentMenu = parentMenu.Top;
        /// <summary>Name of the table action (TableController.delegatesByName) a table verb runs.</summary>
        public string actName;
        /// <summary>True when the verb runs a named action of the table under the cell.</summary>
        public bool requiresTableController;

        public Verb() { }

        public Verb(string name, verbFunction act, string tag, int id, bool enabled)
        {
            this.name = name;
            this.act = act;
            this.tag = tag;
            this.id = id;
            this.enabled = enabled;
        }

        public virtual verbType type { get { return verbType.TYPE_NORMAL; } }

        /// <summary>Makes this a table verb: it runs the table action named actName.</summary>
        public void makeTCVerb(string actName)
        {
            this.actName = actName;
            requiresTableController = true;
        }

        public override string ToString() { return name; }
    }

    /// <summary>A verb that opens a submenu of child verbs.</summary>
    public class VerbCascade : Verb
    {
        public Verb[] childVerbs;

        public VerbCascade() { }

        public VerbCascade(string name, verbFunction act, string tag, int id, bool enabled)
            : base(name, act, tag, id, enabled) { }

        public override verbType type { get { return verbType.TYPE_CASCADE; } }
    }

    /// <summary>A verb shown with a check mark when checkSet.</summary>
    public class VerbCheck : Verb
    {
        public bool checkSet;

        public VerbCheck() { }

        public VerbCheck(string name, verbFunction act, string tag, int id, bool enabled, bool checkSet)
            : base(name, act, tag, id, enabled)
        {
            this.checkSet = checkSet;
        }

        public override verbType type { get { return verbType.TYPE_CHECK; } }
    }
}
