// Client framework, dialogs part: the dialogs that choose members and hierarchies of a table (slicer members,
// shown members, member styles, filtered members, the member browser, pivot).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;

namespace Com.Sas.Ses.OfficeIntegration.Dialogs
{
    /// <summary>How the dialogs show metadata.</summary>
    internal static class MemberText
    {
        /// <summary>
        /// Returns an empty string for a null member and the bare code when the name is empty or
        /// equal to the code. Otherwise it joins code and name, so code "NE" with name "North East"
        /// gives "NE - North East".
        /// </summary>
        internal static string caption(Member m)
        {
            if (m == null)
                return "";
            return string.IsNullOrEmpty(m.Name) || m.Name == m.Code ? m.Code : m.Code + " - " + m.Name;
        }

        /// <summary>The member's caption indented by its depth in the hierarchy.</summary>
        internal static string treeCaption(Hierarchy h, Member m)
        {
            // Counts the member's ancestors through getParent until it reaches null. The cap of 32
            // ends the walk even if a parent chain never reaches null. With no hierarchy the depth
            // stays 0.
            int depth = 0;
            if (h != null)
            {
                Member p = h.getParent(m);
                while (p != null && depth < 32)
                {
                    depth++;
                    p = h.getParent(p);
                }
            }
            // Each level adds three spaces, so a member with two ancestors is shown after six
            // spaces.
            return new string(' ', depth * 3) + caption(m);
        }

        /// <summary>
        /// Uses the hierarchy's display string for the given mode. When that string is null or
        /// empty, it falls back to the dimension type code.
        /// </summary>
        internal static string caption(Hierarchy h, Hierarchy.DimensionDisplayMode mode)
        {
            if (h == null)
                return "";
            string s = h.getDimensionDisplayString(mode);
            return string.IsNullOrEmpty(s) ? h.dimensionTypeCode : s;
        }

        /// <summary>All members of a hierarchy, top down.</summary>
        internal static Member[] allMembers(Hierarchy h)
        {
            if (h == null)
                return new Member[0];
            // A null result from getMembers becomes an empty array, so callers can loop over the
            // result without a null check.
            return h.getMembers(true, false) ?? new Member[0];
        }
    }

    /// <summary>
    /// Chooses the current member of each slicer hierarchy of a slicer chunk. The hierarchy that was clicked
    /// (ordinal) is the one the caller reads back through slicerMember.
    /// </summary>
    public class SelectSlicerMembers : Form
    {
        /// <summary>The member chosen per hierarchy of the chunk (null: unchanged).</summary>
        public Member[] tvSelectedMembers;
        /// <summary>The hierarchy of the chunk the dialog was opened for.</summary>
        public int ordIndex;
        /// <summary>
        /// Holds one combo box per chunk hierarchy; slot i here matches slot i of
        /// tvSelectedMembers.
        /// </summary>
        public ComboBox[] memberChoices;

        private QueryHierarchy _qh;
        private Cube _cube;
        private Query _query;

        /// <summary>
        /// Delegates with no shared slicers, ordinal 0, single selection, the All display mode and
        /// showAll false.
        /// </summary>
        public SelectSlicerMembers(QueryHierarchy qh, Member currentMember, Hierarchy hierarchy, Member[][] slicerMembers,
            Cube cube, Query query, bool readOnly, Member[] selectedMembers)
            : this(qh, currentMember, hierarchy, slicerMembers, cube, query, readOnly, selectedMembers, null, 0, false, Hierarchy.DimensionDisplayMode.All, false)
        {
        }

        /// <summary>
        /// Delegates to the full constructor with showAll false.
        /// </summary>
        public SelectSlicerMembers(QueryHierarchy qh, Member currentMember, Hierarchy hierarchy, Member[][] slicerMembers,
            Cube cube, Query query, bool readOnly, Member[] selectedMembers, object sharedSlicers, int ordinal, bool multiSelect,
            Hierarchy.DimensionDisplayMode displayMode)
            : this(qh, currentMember, hierarchy, slicerMembers, cube, query, readOnly, selectedMembers, sharedSlicers, ordinal, multiSelect, displayMode, false)
        {
        }

        public SelectSlicerMembers(QueryHierarchy qh, Member currentMember, Hierarchy hierarchy, Member[][] slicerMembers,
            Cube cube, Query query, bool readOnly, Member[] selectedMembers, object sharedSlicers, int ordinal, bool multiSelect,
            Hierarchy.DimensionDisplayMode displayMode, bool showAll)
        {
            _qh = qh;
            _cube = cube;
            _query = query;
            ordIndex = ordinal;

            // Uses the hierarchies of qh's chunk when that list exists and is non-empty, else a
            // one-element array holding qh itself. Either way n is at least 1.
            QueryHierarchy[] chunkHierarchies = (qh != null && qh.queryChunk != null && qh.queryChunk.hierarchies != null && qh.queryChunk.hierarchies.Length > 0)
                ? qh.queryChunk.hierarchies : new QueryHierarchy[] { qh };
            int n = chunkHierarchies.Length;
            // The array is as long as the larger of selectedMembers and n. With 3 selected members
            // and 2 hierarchies its length is 3, and apply fills only the first 2 slots.
            tvSelectedMembers = new Member[selectedMembers != null ? Math.Max(selectedMembers.Length, n) : n];
            // An ordinal outside the chunk falls back to the first hierarchy, so slicerMember
            // always indexes a real combo box.
            if (ordIndex < 0 || ordIndex >= n)
                ordIndex = 0;

            Text = "Select slicer members";
            // The height grows by 50 per hierarchy: three hierarchies give 90 + 150 = 240.
            ClientSize = new Size(420, 90 + 50 * n);
            DialogLayout.AddOkCancel(this, apply);
            FlowLayoutPanel body = DialogLayout.AddBody(this);
            memberChoices = new ComboBox[n];
            for (int i = 0; i < n; i++)
            {
                QueryHierarchy chunkQh = chunkHierarchies[i];
                // For the clicked slot the caller's hierarchy wins. Other slots look their
                // metadata up through the cube and query, and get null when there is no cube.
                Hierarchy md = (i == ordIndex && hierarchy != null) ? hierarchy
                    : (chunkQh != null && cube != null ? chunkQh.getMetaDataHierarchy(cube, query) : null);

                // The candidates: the list the table filtered for each slicer hierarchy, else the
                // hierarchy's navigable members. When the caller names the metadata hierarchy (a macro
                // on one hierarchy), its list names members to leave out instead.
                Member[] candidates = null;
                Member[] excluded = null;
                // Only a non-empty list for slot i counts; a null or empty entry leaves both
                // arrays null, so the navigable members are used.
                if (slicerMembers != null && i < slicerMembers.Length && slicerMembers[i] != null && slicerMembers[i].Length > 0)
                {
                    if (hierarchy != null)
                        excluded = slicerMembers[i];
                    else
                        candidates = slicerMembers[i];
                }
                // Falls back to the chunk hierarchy's flat navigable members. If that gives
                // nothing, it uses every member of the metadata hierarchy.
                if (candidates == null && chunkQh != null && cube != null)
                {
                    candidates = chunkQh.getNavigableMembersFlat(cube, query);
                    if ((candidates == null || candidates.Length == 0) && md != null)
                        candidates = MemberText.allMembers(md);
                }
                if (candidates == null)
                    candidates = new Member[0];
                // Excluded members are matched with Contains, which uses the members' default
                // equality and not their codes.
                if (excluded != null)
                    candidates = candidates.Where(m => !excluded.Contains(m)).ToArray();

                // Starts from the caller's selection for this slot. The clicked slot is then
                // overridden by currentMember when one is given.
                Member current = (selectedMembers != null && i < selectedMembers.Length) ? selectedMembers[i] : null;
                if (i == ordIndex && currentMember != null)
                    current = currentMember;

                // A read-only table (a report) still lets its slicer members be chosen: only its data is read-only.
                ComboBox cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 380 };
                foreach (Member m in candidates)
                {
                    // Each entry keeps the Member and shows its caption indented by depth in md. A
                    // null md gives no indent.
                    int index = cb.Items.Add(new ListItem<Member>(m, MemberText.treeCaption(md, m)));
                    // A candidate matches by reference or by equal code. If several match, each
                    // one resets SelectedIndex, so the last match stays selected.
                    if (current != null && (m == current || m.Code == current.Code))
                        cb.SelectedIndex = index;
                }
                // Without a match the first candidate is preselected. An empty list keeps index
                // -1, and that slot reads back null.
                if (cb.SelectedIndex < 0 && cb.Items.Count > 0)
                    cb.SelectedIndex = 0;
                // Without metadata the field is titled by position counted from 1, for example
                // "Slicer 2".
                string title = md != null ? MemberText.caption(md, displayMode) : ("Slicer " + (i + 1));
                memberChoices[i] = DialogLayout.AddField(body, title, cb);
            }
        }

        /// <summary>
        /// Copies each combo box's choice into tvSelectedMembers. It reports success only when the
        /// clicked hierarchy has a member, so an empty list there makes OK return false.
        /// </summary>
        private bool apply()
        {
            for (int i = 0; i < memberChoices.Length; i++)
            {
                ListItem<Member> item = memberChoices[i].SelectedItem as ListItem<Member>;
                tvSelectedMembers[i] = item != null ? item.value : null;
            }
            return slicerMember != null;
        }

        /// <summary>The member chosen for the hierarchy the dialog was opened for.</summary>
        public Member slicerMember
        {
            // Prefers the member stored by apply. Before apply has run, it reads the clicked
            // hierarchy's combo box directly.
            get
            {
                if (ordIndex >= 0 && ordIndex < tvSelectedMembers.Length && tvSelectedMembers[ordIndex] != null)
                    return tvSelectedMembers[ordIndex];
                if (memberChoices != null && ordIndex < memberChoices.Length)
                {
                    ListItem<Member> item = memberChoices[ordIndex].SelectedItem as ListItem<Member>;
                    if (item != null)
                        return item.value;
                }
                return null;
            }
        }
    }

    /// <summary>
    /// Chooses which members of a hierarchy the table shows: every member of the hierarchy is listed, the
    /// shown ones checked.
    /// </summary>
    public class ShowMemberDialog : Form
    {
        /// <summary>
        /// Each entry wraps a Member of the metadata hierarchy, listed in allMembers order.
        /// </summary>
        public CheckedListBox members;
        protected QueryHierarchy _qh;
        protected Hierarchy _hierarchy;
        protected Cube _cube;
        protected Query _query;
        protected Table _table;
        /// <summary>
        /// Only apply sets this flag. Until then getChangedQueryHierarchies reports no change.
        /// </summary>
        protected bool _changed = false;

        public ShowMemberDialog(Table table, QueryHierarchy qh, Cube cube, Member member, bool readOnly, bool freezeCells, bool slicer,
            Query query, ProductState productState)
        {
            _table = table;
            _qh = qh;
            _cube = cube;
            _query = query;
            // Resolves the metadata hierarchy once. It stays null when qh or cube is missing, and
            // then the list stays empty.
            _hierarchy = (qh != null && cube != null) ? qh.getMetaDataHierarchy(cube, query) : null;

            Text = "Show members";
            ClientSize = new Size(380, 420);
            DialogLayout.AddOkCancel(this, apply);
            // A read-only table (a report) still chooses the members it shows: only its data is read-only.
            members = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
            Controls.Add(members);
            // Brought to the front so that, as the Fill-docked control, it takes the space the
            // other docked controls leave.
            members.BringToFront();

            // the members the table shows now (after an earlier choice or a drill), not those the query started with
            int[] blockIndices;
            // The block indices this call returns are not used here. Without a query hierarchy or
            // cube, nothing counts as shown.
            Member[] shown = (qh != null && cube != null) ? (qh.getDisplayMembers(cube, out blockIndices, query, false) ?? new Member[0]) : new Member[0];
            // Shown members are compared by code, skipping null entries, so the metadata's Member
            // objects need not be the same instances.
            HashSet<string> shownCodes = new HashSet<string>(shown.Where(m => m != null).Select(m => m.Code));
            foreach (Member m in MemberText.allMembers(_hierarchy))
            {
                int index = members.Items.Add(new ListItem<Member>(m, MemberText.treeCaption(_hierarchy, m)));
                if (shownCodes.Contains(m.Code))
                    members.SetItemChecked(index, true);
                // The member the dialog was opened on is highlighted but not checked by this step.
                if (member != null && m.Code == member.Code)
                    members.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Rejects an empty choice with a message and returns false without setting _changed;
        /// otherwise it marks the dialog as changed.
        /// </summary>
        protected virtual bool apply()
        {
            if (members.CheckedItems.Count == 0)
            {
                Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show("Choose at least one member.", Text);
                return false;
            }
            _changed = true;
            return true;
        }

        /// <summary>The chosen members, in hierarchy order.</summary>
        public Member[] getSelectedMembers()
        {
            // CheckedItems follows list order, so the result keeps the top-down order of
            // allMembers.
            return members.CheckedItems.Cast<ListItem<Member>>().Select(i => i.value).ToArray();
        }

        /// <summary>
        /// The query hierarchies whose members changed and, for each, its members by block (one block here).
        /// </summary>
        public void getChangedQueryHierarchies(out QueryHierarchy[] changedQueryHierarchies, out Member[][][] allSelectedMembers)
        {
            // Returns empty arrays, not null, when apply never succeeded or there is no query
            // hierarchy.
            if (!_changed || _qh == null)
            {
                changedQueryHierarchies = new QueryHierarchy[0];
                allSelectedMembers = new Member[0][][];
                return;
            }
            changedQueryHierarchies = new QueryHierarchy[] { _qh };
            // The shape is one hierarchy holding one block, and that block holds the checked
            // members.
            allSelectedMembers = new Member[][][] { new Member[][] { getSelectedMembers() } };
        }
    }

    /// <summary>
    /// Gives members of a hierarchy a workbook style, and orders the hierarchies whose styles win where
    /// styled members cross.
    /// </summary>
    public class FormatMemberDialog : ShowMemberDialog
    {
        public ComboBox styles;
        public ListBox hierarchyOrder;
        /// <summary>The style order of the table's hierarchies, as the user left it.</summary>
        public Hierarchy[] hierarchies;
        /// <summary>The workbook style chosen for the checked members.</summary>
        public StyleWrapper selectedStyle;

        /// <summary>
        /// Passes a default ProductState to the base constructor, which lists the members and
        /// checks the shown ones.
        /// </summary>
        public FormatMemberDialog(Table table, QueryHierarchy qh, Cube cube, Member member, bool readOnly, bool freezeCells, bool slicer,
            Query query, List<StyleWrapper> styleWrappers)
            : base(table, qh, cube, member, readOnly, freezeCells, slicer, query, default(ProductState))
        {
            Text = "Format members";
            // Replaces the size the base constructor set, to make room for the style panel.
            ClientSize = new Size(380, 560);
            // Nothing is checked at first: the user checks the members the style goes to.
            for (int i = 0; i < members.Items.Count; i++)
                members.SetItemChecked(i, false);

            // The panel is docked at the top. Bringing the member list to the front afterwards
            // makes the Fill-docked list use only the area below the panel.
            Panel top = new Panel { Dock = DockStyle.Top, Height = 150 };
            styles = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(8, 22), Width = 360 };
            if (styleWrappers != null)
                foreach (StyleWrapper sw in styleWrappers)
                    styles.Items.Add(sw);
            if (styles.Items.Count > 0)
                styles.SelectedIndex = 0;
            hierarchyOrder = new ListBox { Location = new Point(8, 68), Size = new Size(280, 76) };
            Button up = new Button { Text = "Up", Location = new Point(294, 68), Width = 74 };
            Button down = new Button { Text = "Down", Location = new Point(294, 96), Width = 74 };
            up.Click += (s, e) => moveSelected(-1);
            down.Click += (s, e) => moveSelected(1);
            top.Controls.Add(new Label { Text = "Style", Location = new Point(8, 4), AutoSize = true });
            top.Controls.Add(styles);
            top.Controls.Add(new Label { Text = "Style order of the hierarchies", Location = new Point(8, 50), AutoSize = true });
            top.Controls.AddRange(new Control[] { hierarchyOrder, up, down });
            Controls.Add(top);
            members.BringToFront();

            // Hierarchy captions in the order list always use the All display mode.
            Hierarchy.DimensionDisplayMode mode = Hierarchy.DimensionDisplayMode.All;
            List<Hierarchy> order = new List<Hierarchy>();
            if (query != null && cube != null)
            {
                // Collects hierarchies from the rows, then the columns, then the slicer chunk. A
                // hierarchy found in several chunks is kept once, at its first position.
                foreach (QueryChunk qc in new QueryChunk[] { query.rowQueryChunk, query.columnQueryChunk, query.slicerQueryChunk })
                {
                    if (qc == null || qc.hierarchies == null)
                        continue;
                    foreach (QueryHierarchy chunkQh in qc.hierarchies)
                    {
                        Hierarchy h = chunkQh.getMetaDataHierarchy(cube, query);
                        if (h != null && !order.Contains(h))
                            order.Add(h);
                    }
                }
            }
            foreach (Hierarchy h in order)
                hierarchyOrder.Items.Add(new ListItem<Hierarchy>(h, MemberText.caption(h, mode)));
            // Starts out as the collected order, so reading it without OK gives the table's order.
            hierarchies = order.ToArray();
        }

        /// <summary>
        /// A delta of -1 moves up and +1 moves down. With no selection, or when the move would
        /// leave the list (for example moving index 0 up gives j = -1), nothing happens.
        /// </summary>
        private void moveSelected(int delta)
        {
            int i = hierarchyOrder.SelectedIndex;
            int j = i + delta;
            if (i < 0 || j < 0 || j >= hierarchyOrder.Items.Count)
                return;
            // The item is removed and reinserted at j, and the selection follows it so repeated
            // clicks keep moving the same hierarchy.
            object item = hierarchyOrder.Items[i];
            hierarchyOrder.Items.RemoveAt(i);
            hierarchyOrder.Items.Insert(j, item);
            hierarchyOrder.SelectedIndex = j;
        }

        protected override bool apply()
        {
            // The order is read back from the list on every OK, whether or not a style is applied.
            hierarchies = hierarchyOrder.Items.Cast<ListItem<Hierarchy>>().Select(i => i.value).ToArray();
            selectedStyle = styles.SelectedItem as StyleWrapper;
            // Only a style given to some members changes the hierarchy; the order alone may change.
            _changed = selectedStyle != null && members.CheckedItems.Count > 0;
            // Only here is the table changed: the checked members of the metadata hierarchy get
            // the chosen style's name. OK always closes with success.
            if (_changed && _table != null)
                _table.setMemberStyle(_hierarchy, getSelectedMembers(), selectedStyle.Name);
            return true;
        }
    }

    /// <summary>
    /// Lists the member combinations the table filters out; unchecking one shows it again.
    /// </summary>
    public class FilterMembers : Form
    {
        public CheckedListBox filterList;
        /// <summary>The filters that stay, read after OK.</summary>
        public Crossing[] filters;

        /// <summary>
        /// Every non-null filter of the table is listed, checked. OK keeps only the checked ones.
        /// </summary>
        public FilterMembers(Table table)
        {
            Text = "Unfilter members";
            ClientSize = new Size(380, 320);
            DialogLayout.AddOkCancel(this, () =>
            {
                // Unchecked crossings are left out of filters, which is how a crossing is shown
                // again.
                filters = filterList.CheckedItems.Cast<ListItem<Crossing>>().Select(i => i.value).ToArray();
                return true;
            });
            filterList = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
            Controls.Add(filterList);
            filterList.BringToFront();
            Crossing[] current = table != null ? table.filters : null;
            if (current != null)
            {
                foreach (Crossing c in current)
                {
                    if (c == null)
                        continue;
                    // The crossing is shown by its codes.
                    int index = filterList.Items.Add(new ListItem<Crossing>(c, c.crossingCodes));
                    filterList.SetItemChecked(index, true);
                }
            }
            // Until OK, filters is the table's own array, including any null entries. It is null
            // when there is no table.
            filters = current;
        }
    }

    /// <summary>
    /// Browses the members of the book's models and posts the chosen member names into the sheet from the
    /// active cell, in the chosen direction. Modeless.
    /// </summary>
    public class MemberBrowser : Form
    {
        /// <summary>
        /// The declaration order is the order of the Insert list; index 0, down, is the default.
        /// </summary>
        public enum directionKey
        {
            down,
            right,
            up,
            left
        }

        public ComboBox models;
        public ComboBox hierarchyList;
        public ListBox memberList;
        public ComboBox direction;
        /// <summary>Set while a modal window opened from the browser is up; no second browser opens then.</summary>
        public bool _mbCheck = false;

        private readonly Book _book;
        private readonly PostToExcel _post;

        public MemberBrowser(Book book, PostToExcel post)
        {
            _book = book;
            _post = post;
            Text = "Member browser";
            ClientSize = new Size(380, 460);
            StartPosition = FormStartPosition.CenterScreen;
            // The browser stays above other windows while it is open.
            TopMost = true;

            FlowLayoutPanel body = DialogLayout.AddBody(this);
            models = DialogLayout.AddField(body, "Model", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 340 });
            hierarchyList = DialogLayout.AddField(body, "Dimension", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 340 });
            memberList = DialogLayout.AddField(body, "Members", new ListBox { SelectionMode = SelectionMode.MultiExtended, Width = 340, Height = 220 });
            direction = DialogLayout.AddField(body, "Insert", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 });
            // The enum values themselves are the items, so postSelected can cast SelectedItem
            // straight back to directionKey.
            foreach (directionKey k in Enum.GetValues(typeof(directionKey)))
                direction.Items.Add(k);
            direction.SelectedIndex = 0;
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
            Button close = new Button { Text = "Close", Width = 80 };
            Button insert = new Button { Text = "Insert", Width = 80 };
            close.Click += (s, e) => Close();
            insert.Click += (s, e) => postSelected();
            buttons.Controls.Add(close);
            buttons.Controls.Add(insert);
            Controls.Add(buttons);

            // The handlers are attached before the models are filled. Selecting the first model
            // therefore fills the dimensions, which selects the first one and fills the members.
            models.SelectedIndexChanged += (s, e) => fillHierarchies();
            hierarchyList.SelectedIndexChanged += (s, e) => fillMembers();
            Cube[] cubes = book != null ? book.getCubes() : null;
            if (cubes != null)
                foreach (Cube c in cubes)
                    models.Items.Add(new ListItem<Cube>(c, c.Code));
            if (models.Items.Count > 0)
                models.SelectedIndex = 0;
        }

        private void fillHierarchies()
        {
            hierarchyList.Items.Clear();
            ListItem<Cube> cube = models.SelectedItem as ListItem<Cube>;
            // Lists every hierarchy of the selected model, skipping a model with no hierarchy
            // list.
            if (cube != null && cube.value.hierarchies != null)
                foreach (Hierarchy h in cube.value.hierarchies)
                    hierarchyList.Items.Add(new ListItem<Hierarchy>(h, MemberText.caption(h, Hierarchy.DimensionDisplayMode.All)));
            // With no dimensions the member list is cleared here, so it does not keep the previous
            // model's members.
            if (hierarchyList.Items.Count > 0)
                hierarchyList.SelectedIndex = 0;
            else
                memberList.Items.Clear();
        }

        private void fillMembers()
        {
            // Lists every member of the chosen hierarchy, top down, with tree indent.
            memberList.Items.Clear();
            ListItem<Hierarchy> h = hierarchyList.SelectedItem as ListItem<Hierarchy>;
            if (h == null)
                return;
            foreach (Member m in MemberText.allMembers(h.value))
                memberList.Items.Add(new ListItem<Member>(m, MemberText.treeCaption(h.value, m)));
        }

        /// <summary>Posts the selected members' names to the sheet.</summary>
        public void postSelected()
        {
            // Does nothing without a poster or without a selected member.
            if (_post == null || memberList.SelectedItems.Count == 0)
                return;
            // Posts member codes, not the indented captions, in list order of the selection.
            string[] names = memberList.SelectedItems.Cast<ListItem<Member>>().Select(i => i.value.Code).ToArray();
            _post.Post(names, (directionKey)direction.SelectedItem);
        }
    }

    /// <summary>
    /// Lays the table's hierarchies out on columns, rows and slicers. available holds every hierarchy of the
    /// table; what is on no axis stays available.
    /// </summary>
    public class Pivot : Form
    {
        public ListBox lbAvailable;
        public ListBox lbColumns;
        public ListBox lbRows;
        public ListBox lbSlicers;

        /// <summary>
        /// The four arrays start empty, and the setters turn null into empty, so fill never meets a
        /// null array.
        /// </summary>
        private Hierarchy[] _available = new Hierarchy[0];
        private Hierarchy[] _columns = new Hierarchy[0];
        private Hierarchy[] _rows = new Hierarchy[0];
        private Hierarchy[] _slicers = new Hierarchy[0];
        private readonly bool _lockAvailable;
        /// <summary>
        /// Holds dimension type codes whose hierarchies may not be moved. They are compared with
        /// the default equality of ArrayList.Contains.
        /// </summary>
        private readonly ArrayList _fixedDimCodes;
        private readonly Hierarchy.DimensionDisplayMode _mode;

        public Pivot(bool lockAvailableTree, ArrayList dimCodesToBeExcluded, Hierarchy.DimensionDisplayMode displayMode)
        {
            _lockAvailable = lockAvailableTree;
            _fixedDimCodes = dimCodesToBeExcluded ?? new ArrayList();
            _mode = displayMode;

            Text = "Pivot";
            ClientSize = new Size(520, 360);
            DialogLayout.AddOkCancel(this, apply);
            // The middle column is a fixed 90 pixels for the move buttons; the side columns split
            // the rest.
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, Padding = new Padding(6) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            lbAvailable = newList();
            lbColumns = newList();
            lbRows = newList();
            lbSlicers = newList();
            // Available spans both rows on the left. Columns and Rows share the right column, and
            // the middle column holds the buttons above the Slicers list.
            grid.Controls.Add(titled("Available", lbAvailable), 0, 0);
            grid.SetRowSpan(grid.GetControlFromPosition(0, 0), 2);
            grid.Controls.Add(titled("Columns", lbColumns), 2, 0);
            grid.Controls.Add(titled("Rows", lbRows), 2, 1);
            FlowLayoutPanel moves = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            moves.Controls.Add(moveButton("Columns >", lbColumns));
            moves.Controls.Add(moveButton("Rows >", lbRows));
            moves.Controls.Add(moveButton("Slicers >", lbSlicers));
            moves.Controls.Add(moveButton("< Available", lbAvailable));
            grid.Controls.Add(moves, 1, 0);
            grid.Controls.Add(titled("Slicers", lbSlicers), 1, 1);
            grid.SetColumnSpan(grid.GetControlFromPosition(1, 1), 1);
            Controls.Add(grid);
            // Brought to the front so the Fill-docked grid takes the space left by the other
            // docked controls.
            grid.BringToFront();
        }

        private static ListBox newList()
        {
            return new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        }

        private static Control titled(string title, ListBox list)
        {
            GroupBox g = new GroupBox { Text = title, Dock = DockStyle.Fill };
            g.Controls.Add(list);
            return g;
        }

        private Button moveButton(string text, ListBox target)
        {
            Button b = new Button { Text = text, Width = 80 };
            b.Click += (s, e) => moveSelectedTo(target);
            return b;
        }

        /// <summary>Moves the hierarchy selected in any list to the target list.</summary>
        public void moveSelectedTo(ListBox target)
        {
            // Scans the lists in a fixed order and moves only the first eligible selection, then
            // stops. For example, with items selected in Available and in Rows and the target
            // Columns, only the Available item moves.
            foreach (ListBox source in new ListBox[] { lbAvailable, lbColumns, lbRows, lbSlicers })
            {
                if (source == target || source.SelectedItem == null)
                    continue;
                ListItem<Hierarchy> item = (ListItem<Hierarchy>)source.SelectedItem;
                // Hierarchies bound to a shared slicer stay where they are; a locked available list gives nothing.
                if (_fixedDimCodes.Contains(item.value.dimensionTypeCode))
                    continue;
                // When the available list is locked, nothing moves into or out of it.
                if (_lockAvailable && (source == lbAvailable || target == lbAvailable))
                    continue;
                source.Items.Remove(item);
                target.Items.Add(item);
                // The moved item stays selected in its new list.
                target.SelectedItem = item;
                return;
            }
        }

        /// <summary>Selects the hierarchy of a dimension (code) in its list and moves it to the list named to (Columns, Rows, Slicers, Available).</summary>
        public void move(string dimensionCode, string to)
        {
            // Clears every selection first so an earlier one cannot be moved instead.
            foreach (ListBox source in new ListBox[] { lbAvailable, lbColumns, lbRows, lbSlicers })
                source.SelectedIndex = -1;
            // Selects a matching hierarchy in each list, ignoring case. If none matches,
            // moveSelectedTo finds no selection and nothing moves.
            foreach (ListBox source in new ListBox[] { lbAvailable, lbColumns, lbRows, lbSlicers })
                foreach (ListItem<Hierarchy> item in source.Items)
                    if (string.Equals(item.value.dimensionTypeCode, dimensionCode, StringComparison.OrdinalIgnoreCase))
                        source.SelectedItem = item;
            // The target name is compared exactly, and any other value means Available.
            moveSelectedTo(to == "Columns" ? lbColumns : to == "Rows" ? lbRows : to == "Slicers" ? lbSlicers : lbAvailable);
        }

        /// <summary>
        /// Rebuilds all four lists from the arrays. Available shows only hierarchies that are on no
        /// axis, whatever order the setters were called in.
        /// </summary>
        private void fill()
        {
            fill(lbColumns, _columns);
            fill(lbRows, _rows);
            fill(lbSlicers, _slicers);
            lbAvailable.Items.Clear();
            foreach (Hierarchy h in _available)
            {
                if (h != null && !_columns.Contains(h) && !_rows.Contains(h) && !_slicers.Contains(h))
                    lbAvailable.Items.Add(new ListItem<Hierarchy>(h, MemberText.caption(h, _mode)));
            }
        }

        private void fill(ListBox list, Hierarchy[] hierarchies)
        {
            list.Items.Clear();
            foreach (Hierarchy h in hierarchies)
                if (h != null)
                    list.Items.Add(new ListItem<Hierarchy>(h, MemberText.caption(h, _mode)));
        }

        /// <summary>
        /// Reads a list's hierarchies in their shown order.
        /// </summary>
        private static Hierarchy[] read(ListBox list)
        {
            return list.Items.Cast<ListItem<Hierarchy>>().Select(i => i.value).ToArray();
        }

        /// <summary>
        /// Both the columns and the rows need at least one hierarchy. Only then are the three axes
        /// copied back, so Cancel leaves the arrays as they were set. Available is never read back.
        /// </summary>
        private bool apply()
        {
            if (lbColumns.Items.Count == 0 || lbRows.Items.Count == 0)
            {
                Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show("Put at least one dimension on the columns and one on the rows.", Text);
                return false;
            }
            _columns = read(lbColumns);
            _rows = read(lbRows);
            _slicers = read(lbSlicers);
            return true;
        }

        public Hierarchy[] available
        {
            get { return _available; }
            // Each setter rebuilds every list, so setting the axes after available removes them
            // from the available list again.
            set { _available = value ?? new Hierarchy[0]; fill(); }
        }

        public Hierarchy[] columns
        {
            get { return _columns; }
            set { _columns = value ?? new Hierarchy[0]; fill(); }
        }

        public Hierarchy[] rows
        {
            get { return _rows; }
            set { _rows = value ?? new Hierarchy[0]; fill(); }
        }

        public Hierarchy[] slicers
        {
            get { return _slicers; }
            set { _slicers = value ?? new Hierarchy[0]; fill(); }
        }
    }
}
