// Client framework, dialogs part: the create table wizard and the check that a table fits on the sheet.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using CTWLaunchReason = Com.Sas.Ses.OfficeIntegration.Dialogs.Constants.CTWLaunchReason;
using ModelConstants = Com.Sas.Ses.OfficeIntegration.Model.Constants;
using ViewConstants = Com.Sas.Ses.OfficeIntegration.View.Constants;

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>
    /// Checks that a table of a given layout fits on the sheet from its top-left cell, within the workbook's
    /// row and column limits.
    /// </summary>
    public class TableVerification
    {
        public int row;
        public int column;
        public int maxRows;
        public int maxColumns;

        public TableVerification(int row, int column, int maxRows, int maxColumns)
        {
            this.row = row;
            this.column = column;
            this.maxRows = maxRows;
            this.maxColumns = maxColumns;
        }

        /// <summary>
        /// columnBreaks: the data width, then 1 per further column header row; rowBreaks: the data height,
        /// then 1 per further row header column. The table needs the slicer rows, a format row if any, one
        /// row per column header level and the data rows; and one column per row header level and the data
        /// columns.
        /// </summary>
        public virtual bool isSizeValid(int slicerRows, bool hasFormatRow, int[] columnBreaks, int[] rowBreaks, out string message)
        {
            // Null or empty break arrays count as no data and no header levels. For example,
            // columnBreaks {12, 1} and rowBreaks {5, 1, 1} give 12 data columns, 5 data rows, 2
            // column header rows and 3 row header columns.
            long dataColumns = (columnBreaks != null && columnBreaks.Length > 0) ? columnBreaks[0] : 0;
            long dataRows = (rowBreaks != null && rowBreaks.Length > 0) ? rowBreaks[0] : 0;
            long headerRows = columnBreaks != null ? columnBreaks.Length : 0;
            long headerColumns = rowBreaks != null ? rowBreaks.Length : 0;
            // The counts are added as long, so large member products cannot wrap around. With 2
            // slicer rows and a format row, the example above needs 2 + 1 + 2 + 5 = 10 rows and 3
            // + 12 = 15 columns.
            long rowsNeeded = slicerRows + (hasFormatRow ? 1 : 0) + headerRows + dataRows;
            long columnsNeeded = headerColumns + dataColumns;
            return check(rowsNeeded, columnsNeeded, out message);
        }

        protected bool check(long rowsNeeded, long columnsNeeded, out string message)
        {
            message = "";
            // The last cell is counted inclusively. From row 3, a table of 10 rows ends on row 12:
            // it fits a sheet of 12 rows and fails one of 11. Rows are checked before columns, so
            // when both overflow only the rows message comes back. On success the message stays
            // empty.
            long lastRow = row + rowsNeeded - 1;
            long lastColumn = column + columnsNeeded - 1;
            if (maxRows > 0 && lastRow > maxRows)
            {
                message = string.Format("The table needs {0} rows from row {1}, but the sheet has {2} rows.", rowsNeeded, row, maxRows);
                return false;
            }
            if (maxColumns > 0 && lastColumn > maxColumns)
            {
                message = string.Format("The table needs {0} columns from column {1}, but the sheet has {2} columns.", columnsNeeded, column, maxColumns);
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// The same check for a cross-dimensional (formula) table: its slicers are one row each and it has no
    /// format row.
    /// </summary>
    public class CDATableVerification : TableVerification
    {
        public CDATableVerification(int row, int column, int maxRows, int maxColumns)
            : base(row, column, maxRows, maxColumns)
        {
        }

        public override bool isSizeValid(int slicerRows, bool hasFormatRow, int[] columnBreaks, int[] rowBreaks, out string message)
        {
            // Passes false whatever the caller gave, so a cross-dimensional table never has a
            // format row counted; the slicer row count passes through unchanged.
            return base.isSizeValid(slicerRows, false, columnBreaks, rowBreaks, out message);
        }
    }
}

namespace SESWizards
{
    /// <summary>
    /// The create table wizard: pick the model, put its dimensions on rows, columns and slicers, pick the
    /// members of each. Finish builds the query (added to the book) and an unplaced table on it, which the
    /// caller reads from table.
    /// </summary>
    public class DemoWizard : Form
    {
        public ComboBox models;
        public ListBox lbAvailable;
        public ListBox lbRows;
        public ListBox lbColumns;
        public ListBox lbSlicers;
        public CheckedListBox members;
        public Label membersTitle;
        public TabControl pages;

        /// <summary>Checks that the table fits at the active cell.</summary>
        public TableVerification ITableVerification;
        /// <summary>The table built on Finish.</summary>
        public Table table;
        /// <summary>For a cross-dimensional table, the dimension codes of its slicers.</summary>
        public string[] cdaSlicerDimCodes = new string[0];

        private readonly Book _book;
        private readonly CTWLaunchReason _reason;
        private readonly int _rowDimensionTypeId;
        private readonly int _columnDimensionTypeId;
        /// <summary>
        /// Holds the checked members of each hierarchy of the current model. modelChanged resets it
        /// with an empty list per hierarchy. showMembers indexes it directly, so a hierarchy needs
        /// an entry before it is shown.
        /// </summary>
        private readonly Dictionary<Hierarchy, List<Member>> _chosenMembers = new Dictionary<Hierarchy, List<Member>>();
        /// <summary>
        /// The hierarchy whose members the checked list currently shows, or null when it shows
        /// none.
        /// </summary>
        private Hierarchy _membersOf;
        /// <summary>
        /// True while the code itself fills or unchecks the member list. The ItemCheck handler then
        /// ignores those events instead of editing _chosenMembers.
        /// </summary>
        private bool _fillingMembers;

        public DemoWizard(Book book, CTWLaunchReason reason, int rowDimensionTypeId, Product product, int columnDimensionTypeId, ProductState productState)
        {
            _book = book;
            _reason = reason;
            _rowDimensionTypeId = rowDimensionTypeId;
            _columnDimensionTypeId = columnDimensionTypeId;

            // Only CREATE_FORM and CREATE_CDA_TABLE get their own titles; any other reason uses
            // the plain one.
            Text = reason == CTWLaunchReason.CREATE_FORM ? "Insert data entry table"
                 : reason == CTWLaunchReason.CREATE_CDA_TABLE ? "Create cross-dimensional table" : "Create table";
            ClientSize = new Size(560, 440);
            // AddOkCancel returns {ok, cancel}, so index 0 is renamed. Clicking it runs finish,
            // and a false result keeps the wizard open.
            DialogLayout.AddOkCancel(this, finish)[0].Text = "Finish";

            pages = new TabControl { Dock = DockStyle.Fill };
            TabPage layout = new TabPage("Model and layout");
            TabPage memberPage = new TabPage("Members");
            pages.TabPages.Add(layout);
            pages.TabPages.Add(memberPage);
            Controls.Add(pages);
            // Bringing the fill-docked tab control to the front makes it dock last, so it takes
            // only the space above the bottom-docked button panel.
            pages.BringToFront();

            // Page 1: the model, and the dimensions on each axis.
            models = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(8, 24), Width = 520 };
            layout.Controls.Add(new Label { Text = "Model", Location = new Point(8, 6), AutoSize = true });
            layout.Controls.Add(models);
            lbAvailable = axisList(layout, "Available", 8, 56, 200, 300);
            lbRows = axisList(layout, "Rows", 330, 56, 200, 90);
            lbColumns = axisList(layout, "Columns", 330, 162, 200, 90);
            lbSlicers = axisList(layout, "Slicers", 330, 268, 200, 88);
            // The four move buttons stack down from y 80, 34 pixels apart, in the order rows,
            // columns, slicers, remove.
            int y = 80;
            foreach (ListBox target in new ListBox[] { lbRows, lbColumns, lbSlicers, lbAvailable })
            {
                // Each click handler captures its own target list through this per-iteration copy.
                ListBox t = target;
                Button b = new Button { Text = t == lbAvailable ? "< Remove" : (t == lbRows ? "Rows >" : t == lbColumns ? "Columns >" : "Slicers >"), Location = new Point(222, y), Width = 96 };
                b.Click += (s, e) => moveSelectedTo(t);
                layout.Controls.Add(b);
                y += 34;
            }

            // Page 2: the members of the dimension chosen on the left.
            ListBox placed = new ListBox { Location = new Point(8, 24), Size = new Size(200, 330) };
            memberPage.Controls.Add(new Label { Text = "Dimension", Location = new Point(8, 6), AutoSize = true });
            memberPage.Controls.Add(placed);
            membersTitle = new Label { Text = "Members", Location = new Point(220, 6), AutoSize = true };
            members = new CheckedListBox { Location = new Point(220, 24), Size = new Size(310, 330), CheckOnClick = true };
            memberPage.Controls.Add(membersTitle);
            memberPage.Controls.Add(members);
            // Any tab switch rebuilds the placed list from rows, columns and slicers, in that
            // order. Setting index 0 after the clear raises placed's SelectedIndexChanged, which
            // shows that dimension's members. With nothing placed, the member list is emptied
            // instead.
            pages.SelectedIndexChanged += (s, e) =>
            {
                placed.Items.Clear();
                foreach (ListBox axis in new ListBox[] { lbRows, lbColumns, lbSlicers })
                    foreach (object item in axis.Items)
                        placed.Items.Add(item);
                if (placed.Items.Count > 0)
                    placed.SelectedIndex = 0;
                else
                    showMembers(null);
            };
            placed.SelectedIndexChanged += (s, e) =>
            {
                ListItem<Hierarchy> item = placed.SelectedItem as ListItem<Hierarchy>;
                showMembers(item != null ? item.value : null);
            };
            // ItemCheck is raised before the state changes, so e.NewValue is the coming state. For
            // a slicer, checking a member empties its choice and silently unchecks every other
            // item. For example, with A checked, clicking B leaves the choice as {B}.
            members.ItemCheck += (s, e) =>
            {
                if (_fillingMembers || _membersOf == null)
                    return;
                Member m = ((ListItem<Member>)members.Items[e.Index]).value;
                List<Member> chosen = _chosenMembers[_membersOf];
                if (e.NewValue == CheckState.Checked)
                {
                    // A slicer shows one member at a time.
                    if (lbSlicers.Items.Cast<ListItem<Hierarchy>>().Any(i => i.value == _membersOf))
                    {
                        chosen.Clear();
                        _fillingMembers = true;
                        for (int i = 0; i < members.Items.Count; i++)
                            if (i != e.Index)
                                members.SetItemChecked(i, false);
                        _fillingMembers = false;
                    }
                    if (!chosen.Contains(m))
                        chosen.Add(m);
                }
                else
                {
                    chosen.Remove(m);
                }
            };

            // Wired before the list is filled, so selecting index 0 at the end already runs
            // modelChanged and fills the axis lists.
            models.SelectedIndexChanged += (s, e) => modelChanged();
            // The book's cubes come first. Then each cube on the server list is looked up through
            // book.getCube by code, lookups that return null are dropped, and Distinct removes
            // cubes already listed under Cube's equality.
            Cube[] cubes = book != null ? book.getCubes() : null;
            // The book's models first, then the server's others.
            if (book != null && book.serverProvider is ServerProvider)
                cubes = (cubes ?? new Cube[0]).Concat(((ServerProvider)book.serverProvider).getCubeList().Select(dto => book.getCube(dto.code)).Where(x => x != null)).Distinct().ToArray();
            if (cubes != null)
                foreach (Cube c in cubes)
                    models.Items.Add(new ListItem<Cube>(c, string.IsNullOrEmpty(c.Description) ? c.Code : c.Code + " - " + c.Description));
            if (models.Items.Count > 0)
                models.SelectedIndex = 0;
        }

        /// <summary>
        /// The title label sits 18 pixels above its list. IntegralHeight false keeps the exact
        /// height given instead of rounding to whole items.
        /// </summary>
        private static ListBox axisList(Control page, string title, int x, int y, int w, int h)
        {
            page.Controls.Add(new Label { Text = title, Location = new Point(x, y - 18), AutoSize = true });
            ListBox lb = new ListBox { Location = new Point(x, y), Size = new Size(w, h), IntegralHeight = false };
            page.Controls.Add(lb);
            return lb;
        }

        /// <summary>The model chosen.</summary>
        public Cube cube
        {
            get
            {
                ListItem<Cube> item = models.SelectedItem as ListItem<Cube>;
                return item != null ? item.value : null;
            }
        }

        /// <summary>Chooses the model by code; its dimensions become available.</summary>
        public void selectModel(string cubeCode)
        {
            // An unknown code leaves the selection alone. If several models share a code, the last
            // one wins.
            for (int i = 0; i < models.Items.Count; i++)
                if (((ListItem<Cube>)models.Items[i]).value.Code == cubeCode)
                    models.SelectedIndex = i;
        }

        /// <summary>
        /// Any model change clears all four lists and every member choice. A hierarchy whose
        /// dimension type id equals the row id goes to rows, else the column id sends it to
        /// columns, else it is available. The row test comes first, so when both ids are equal
        /// every match lands on rows.
        /// </summary>
        private void modelChanged()
        {
            lbAvailable.Items.Clear();
            lbRows.Items.Clear();
            lbColumns.Items.Clear();
            lbSlicers.Items.Clear();
            _chosenMembers.Clear();
            Cube c = cube;
            if (c == null || c.hierarchies == null)
                return;
            foreach (Hierarchy h in c.hierarchies)
            {
                ListItem<Hierarchy> item = new ListItem<Hierarchy>(h, MemberText.caption(h, Hierarchy.DimensionDisplayMode.All));
                _chosenMembers[h] = new List<Member>();
                if (h.dimensionTypeId == _rowDimensionTypeId)
                    lbRows.Items.Add(item);
                else if (h.dimensionTypeId == _columnDimensionTypeId)
                    lbColumns.Items.Add(item);
                else
                    lbAvailable.Items.Add(item);
            }
        }

        /// <summary>
        /// Searches available, rows, columns and slicers in that order. An item matches by the same
        /// object or by the same dimensionTypeCode, and the first match wins. When nothing matches,
        /// both the item and where are null.
        /// </summary>
        private ListItem<Hierarchy> find(Hierarchy h, out ListBox where)
        {
            foreach (ListBox lb in new ListBox[] { lbAvailable, lbRows, lbColumns, lbSlicers })
                foreach (ListItem<Hierarchy> item in lb.Items)
                    if (item.value == h || item.value.dimensionTypeCode == h.dimensionTypeCode)
                    {
                        where = lb;
                        return item;
                    }
            where = null;
            return null;
        }

        /// <summary>
        /// Only one item moves: the selection of the first list other than the target, in the order
        /// available, rows, columns, slicers. Selections in later lists are ignored. If only the
        /// target has a selection, nothing happens.
        /// </summary>
        private void moveSelectedTo(ListBox target)
        {
            foreach (ListBox source in new ListBox[] { lbAvailable, lbRows, lbColumns, lbSlicers })
            {
                if (source != target && source.SelectedItem != null)
                {
                    ListItem<Hierarchy> item = (ListItem<Hierarchy>)source.SelectedItem;
                    source.Items.Remove(item);
                    target.Items.Add(item);
                    return;
                }
            }
        }

        /// <summary>Puts a dimension of the model on the rows.</summary>
        public void putOnRows(string dimensionTypeCode) { put(dimensionTypeCode, lbRows); }

        /// <summary>Puts a dimension of the model on the columns.</summary>
        public void putOnColumns(string dimensionTypeCode) { put(dimensionTypeCode, lbColumns); }

        /// <summary>Puts a dimension of the model on the slicers.</summary>
        public void putOnSlicers(string dimensionTypeCode) { put(dimensionTypeCode, lbSlicers); }

        /// <summary>
        /// An unknown code, or a dimension already on the target, changes nothing.
        /// </summary>
        private void put(string dimensionTypeCode, ListBox target)
        {
            Hierarchy h = hierarchyByCode(dimensionTypeCode);
            if (h == null)
                return;
            ListBox where;
            ListItem<Hierarchy> item = find(h, out where);
            if (item == null || where == target)
                return;
            where.Items.Remove(item);
            target.Items.Add(item);
        }

        /// <summary>
        /// Returns the first hierarchy with that code, or null when no model is chosen or it has
        /// none.
        /// </summary>
        private Hierarchy hierarchyByCode(string dimensionTypeCode)
        {
            Cube c = cube;
            if (c == null || c.hierarchies == null)
                return null;
            return c.hierarchies.FirstOrDefault(h => h.dimensionTypeCode == dimensionTypeCode);
        }

        /// <summary>Chooses the members of a placed dimension by code (a slicer takes the first).</summary>
        public void setMembers(string dimensionTypeCode, params string[] memberCodes)
        {
            // Codes that the hierarchy does not resolve are skipped, and the result replaces any
            // earlier choice. The dimension need not be placed on an axis. The visible list is
            // refreshed only if it is showing this hierarchy.
            Hierarchy h = hierarchyByCode(dimensionTypeCode);
            if (h == null)
                return;
            List<Member> chosen = new List<Member>();
            foreach (string code in memberCodes)
            {
                Member m = h.getMember(code);
                if (m != null)
                    chosen.Add(m);
            }
            _chosenMembers[h] = chosen;
            if (_membersOf == h)
                showMembers(h);
        }

        /// <summary>
        /// The _fillingMembers guard keeps the SetItemChecked calls below from reaching the
        /// ItemCheck handler, which would otherwise edit the choice being displayed.
        /// </summary>
        private void showMembers(Hierarchy h)
        {
            _fillingMembers = true;
            members.Items.Clear();
            _membersOf = h;
            membersTitle.Text = h == null ? "Members" : "Members of " + MemberText.caption(h, Hierarchy.DimensionDisplayMode.All);
            if (h != null)
            {
                List<Member> chosen = _chosenMembers[h];
                foreach (Member m in MemberText.allMembers(h))
                {
                    int i = members.Items.Add(new ListItem<Member>(m, MemberText.treeCaption(h, m)));
                    if (chosen.Contains(m))
                        members.SetItemChecked(i, true);
                }
            }
            _fillingMembers = false;
        }

        /// <summary>
        /// Returns the hierarchies in the order they are listed on that axis.
        /// </summary>
        private Hierarchy[] axis(ListBox lb)
        {
            return lb.Items.Cast<ListItem<Hierarchy>>().Select(i => i.value).ToArray();
        }

        /// <summary>
        /// The members a dimension shows: those chosen (a slicer shows the first and offers them all in its
        /// selector), else for a slicer its read default (or first member), else its top-level members.
        /// </summary>
        private Member[] membersFor(Hierarchy h, bool slicer)
        {
            // The lookup falls back to an empty choice for a hierarchy with no entry. A non-slicer
            // with nothing chosen gets only the members whose parent is null, for example just the
            // root of a single-rooted hierarchy. A slicer with nothing chosen and no members gets
            // an empty array.
            List<Member> chosen = _chosenMembers.ContainsKey(h) ? _chosenMembers[h] : new List<Member>();
            if (chosen.Count > 0)
                return chosen.ToArray();
            Member[] all = MemberText.allMembers(h);
            if (slicer)
            {
                Member def = h.getReadDefault();
                if (def == null && all.Length > 0)
                    def = all[0];
                return def != null ? new Member[] { def } : new Member[0];
            }
            return all.Where(m => h.getParent(m) == null).ToArray();
        }

        /// <summary>
        /// Builds one QueryHierarchy per hierarchy, in the given order, keyed by dimension code.
        /// Every member is included, with leaves and rollups set to the none constant.
        /// </summary>
        private QueryChunk chunk(Hierarchy[] hierarchies, bool slicer)
        {
            QueryChunk qc = new QueryChunk();
            qc.slicer = slicer;
            List<QueryHierarchy> qhs = new List<QueryHierarchy>();
            foreach (Hierarchy h in hierarchies)
            {
                QueryHierarchy qh = new QueryHierarchy(h.dimensionTypeCode);
                List<QueryMember> qms = new List<QueryMember>();
                foreach (Member m in membersFor(h, slicer))
                {
                    QueryMember qm = new QueryMember(m.Code);
                    qm.include = true;
                    qm.includeLeaves = ModelConstants.QueryEntity_includeLeavesRollups_none;
                    qm.includeRollups = ModelConstants.QueryEntity_includeLeavesRollups_none;
                    qms.Add(qm);
                }
                qh.members = qms.ToArray();
                qhs.Add(qh);
            }
            qc.hierarchies = qhs.ToArray();
            return qc;
        }

        /// <summary>
        /// Each count is raised to at least 1, so an empty hierarchy does not zero the size, and
        /// the running product is capped at int.MaxValue so the cast is exact. For example, counts
        /// {3, 0, 4} give 12. The long product cannot overflow, since both factors are at most
        /// int.MaxValue.
        /// </summary>
        private static int product(IEnumerable<int> counts)
        {
            long p = 1;
            foreach (int c in counts)
                p = Math.Min(int.MaxValue, p * Math.Max(1, c));
            return (int)p;
        }

        /// <summary>
        /// Runs when Finish is clicked; returning false keeps the dialog open. The order is:
        /// validate the axes, check the size, build and register the query, then create the table.
        /// </summary>
        private bool finish()
        {
            Cube c = cube;
            Hierarchy[] rows = axis(lbRows);
            Hierarchy[] columns = axis(lbColumns);
            Hierarchy[] slicers = axis(lbSlicers);
            if (c == null || rows.Length == 0 || columns.Length == 0)
            {
                Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show("Choose a model and put at least one dimension on the rows and one on the columns.", Text);
                return false;
            }

            // Size check: the data area is the product of the member counts on each axis.
            if (ITableVerification != null)
            {
                // The breaks follow the format isSizeValid reads. For example, columns Time (4
                // chosen) and Product (3 top members) give {12, 1}, and one row hierarchy of 5
                // gives {5}. With 2 slicers, that needs 2 + 0 + 2 + 5 = 9 rows and 1 + 12 = 13
                // columns. No format row is ever claimed here.
                List<int> columnBreaks = new List<int> { product(columns.Select(h => membersFor(h, false).Length)) };
                for (int i = 1; i < columns.Length; i++)
                    columnBreaks.Add(1);
                List<int> rowBreaks = new List<int> { product(rows.Select(h => membersFor(h, false).Length)) };
                for (int i = 1; i < rows.Length; i++)
                    rowBreaks.Add(1);
                string message;
                if (!ITableVerification.isSizeValid(slicers.Length, false, columnBreaks.ToArray(), rowBreaks.ToArray(), out message))
                {
                    Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show(message, Text);
                    return false;
                }
            }

            // The query is named after the next unique table name plus a fixed suffix. The table
            // refers to its query by that name.
            string tableName = _book.getNextUniqueTableName();
            string queryName = tableName + ViewConstants.Create_Table_QuerySuffix;
            Query query = new Query();
            query.name = queryName;
            query.serverProvider = _book.serverProvider;
            query.cubeProvider = _book;
            query.cube = c;
            query.rowQueryChunk = chunk(rows, false);
            query.columnQueryChunk = chunk(columns, false);
            // With no slicers, the slicer chunk stays null rather than empty.
            query.slicerQueryChunk = slicers.Length > 0 ? chunk(slicers, true) : null;

            // Copies the book's queries, or starts an empty list, appends the new query and stores
            // a fresh array back.
            List<Query> queries = _book.queries != null ? new List<Query>(_book.queries) : new List<Query>();
            queries.Add(query);
            _book.queries = queries.ToArray();
            query.updateQueryChunks(null, true);

            OlapTable t = new OlapTable();
            t.name = tableName;
            t.queryId = queryName;
            t.book = _book;
            // A report table is read only; a data entry table takes input.
            t.readOnly = _reason == CTWLaunchReason.CREATE_TABLE;
            table = t;
            // The slicer codes are recorded for every launch reason, and are empty when no slicers
            // are placed.
            cdaSlicerDimCodes = slicers.Select(h => h.dimensionTypeCode).ToArray();
            return true;
        }
    }
}
