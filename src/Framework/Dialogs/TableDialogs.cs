// Client framework, dialogs part: the table properties dialog, the cell protection map dialog and the
// per-cell format records of a table.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using ModelConstants = Com.Sas.Ses.OfficeIntegration.Model.Constants;

namespace Com.Sas.Ses.OfficeIntegration.Dialogs
{
    /// <summary>
    /// The table's properties: its layout (freeze cells), the book's refresh, write-back and comment options,
    /// and a diagnostics page. Layout changes go to the table on OK; the rest the caller reads back.
    /// </summary>
    public class TableProperties : Form
    {
        public TabControl pages;
        public TextBox tbName;
        public CheckBox cbFreezeCells;
        public ComboBox cbScale;
        public CheckBox cbRefreshActiveSheetOnly;
        public CheckBox cbWritebackOnRefresh;
        public NumericUpDown nudWritebackSeconds;
        public CheckBox cbAllowForecasting;
        public CheckBox cbAllowAnalyticsChangeSTP;
        public CheckBox cbCommentsAllowed;
        public ComboBox cbCommentScope;
        public TextBox tbDiagnostics;

        private readonly Table _table;

        public TableProperties(Table table, UnitTest unitTest, string diagnostics, bool isBudget, bool isSupervise,
            List<StyleWrapper> styles, ProductState productState, bool isFormRead, string reportPath, string currentUserId,
            bool isAdmin, bool isExcelReporting)
        {
            _table = table;
            // With no table there is no book either, and every control below falls back to
            // unchecked or empty.
            Book book = table != null ? table.book : null;
            Text = "Table properties";
            ClientSize = new Size(440, 360);
            DialogLayout.AddOkCancel(this, apply);
            pages = new TabControl { Dock = DockStyle.Fill };
            Controls.Add(pages);
            pages.BringToFront();

            FlowLayoutPanel layout = page("Layout");
            tbName = DialogLayout.AddField(layout, "Name", new TextBox { Text = table != null ? table.name : "", ReadOnly = true, Width = 380 });
            // && binds tighter than ||, so the box is enabled for a table that isn't read-only,
            // and for an admin even on a read-only table.
            cbFreezeCells = DialogLayout.AddField(layout, null, new CheckBox { Text = "Freeze headers", AutoSize = true, Checked = table != null && table.freezeCells, Enabled = table != null && !table.readOnly || isAdmin });
            // Values are shown divided by the scale (Table.scale, as the macro ScaleValue sets it).
            cbScale = DialogLayout.AddField(layout, "Show values in", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 });
            cbScale.Items.AddRange(new object[] { 1.0, 1000.0, 1000000.0 });
            // Contains compares the boxed doubles by value. A scale other than 1, 1000 or 1000000
            // shows as 1 and is saved as 1 on OK.
            cbScale.SelectedItem = table != null && cbScale.Items.Contains(table.scale) ? (object)table.scale : 1.0;
            if (!string.IsNullOrEmpty(reportPath))
                layout.Controls.Add(new Label { Text = "Created by: " + reportPath, AutoSize = true });

            FlowLayoutPanel options = page("Options");
            cbRefreshActiveSheetOnly = DialogLayout.AddField(options, null, new CheckBox { Text = "Refresh the active sheet only", AutoSize = true, Checked = book != null && book.refreshActiveSheetOnly });
            cbWritebackOnRefresh = DialogLayout.AddField(options, null, new CheckBox { Text = "Write pending values back on refresh", AutoSize = true, Checked = book != null && book.writebackOnRefresh });
            // From 0 to 86400 seconds, which is one day.
            nudWritebackSeconds = DialogLayout.AddField(options, "Write back every (seconds, 0 = never)", new NumericUpDown { Minimum = 0, Maximum = 86400, Width = 100 });
            if (book != null)
                nudWritebackSeconds.Value = Math.Max(0, Math.Min(86400, Convert.ToInt32(book.intellWritebackTimeInSecs)));
            cbAllowForecasting = DialogLayout.AddField(options, null, new CheckBox { Text = "Allow forecasting in data entry", AutoSize = true, Checked = book != null && book.allowFormEntryForecasting });
            cbAllowAnalyticsChangeSTP = DialogLayout.AddField(options, null, new CheckBox { Text = "Allow analytics to change the table", AutoSize = true, Checked = table != null && table.allowFormEntryAnalyticsChangeSTP });

            FlowLayoutPanel comments = page("Comments");
            cbCommentsAllowed = DialogLayout.AddField(comments, null, new CheckBox { Text = "Allow comments", AutoSize = true, Checked = book != null && book.commentsAllowed });
            cbCommentScope = DialogLayout.AddField(comments, "Scope", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 });
            // Scopes are listed in the enum's order, and the book's scope is selected.
            foreach (Comment.CommentScope scope in Enum.GetValues(typeof(Comment.CommentScope)))
            {
                int i = cbCommentScope.Items.Add(scope);
                if (book != null && book.reportScope.Equals(scope))
                    cbCommentScope.SelectedIndex = i;
            }
            // Without a book, the first scope is selected.
            if (cbCommentScope.SelectedIndex < 0 && cbCommentScope.Items.Count > 0)
                cbCommentScope.SelectedIndex = 0;

            FlowLayoutPanel diag = page("Diagnostics");
            tbDiagnostics = DialogLayout.AddField(diag, null, new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Width = 400, Height = 250, Text = diagnostics ?? "" });
        }

        private FlowLayoutPanel page(string title)
        {
            TabPage p = new TabPage(title);
            // Each tab is a top-down column of fields that scrolls instead of wrapping when it
            // runs long.
            FlowLayoutPanel body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(6) };
            p.Controls.Add(body);
            pages.TabPages.Add(p);
            return body;
        }

        /// <summary>
        /// Only the freeze and scale settings are written to the table here; the caller reads the
        /// rest through the getters. Always returns true.
        /// </summary>
        private bool apply()
        {
            if (_table != null)
            {
                _table.freezeCells = cbFreezeCells.Checked;
                // SelectedItem is always one of the boxed doubles added above: the drop-down list
                // allows no other entry, and one is selected in the constructor.
                _table.scale = (double)cbScale.SelectedItem;
            }
            return true;
        }

        public CommentDetails getCommentDetails()
        {
            CommentDetails details = new CommentDetails();
            details.commentsAllowed = cbCommentsAllowed.Checked;
            // With no scope selected, the details keep the default scope of CommentDetails.
            if (cbCommentScope.SelectedItem != null)
                details.scope = (Comment.CommentScope)cbCommentScope.SelectedItem;
            return details;
        }

        public bool getrefreshActiveSheetOnly()
        {
            return cbRefreshActiveSheetOnly.Checked;
        }

        public bool getwritebackOnRefresh(out int intelWritebackTimeInSecs)
        {
            // The seconds are given out even when write-back on refresh is off.
            intelWritebackTimeInSecs = (int)nudWritebackSeconds.Value;
            return cbWritebackOnRefresh.Checked;
        }

        public bool getAllowFormEntryForecasting()
        {
            return cbAllowForecasting.Checked;
        }

        public bool getAllowFormEntryAnalyticsChangeSTP()
        {
            return cbAllowAnalyticsChangeSTP.Checked;
        }
    }

    /// <summary>
    /// Protects or hides cells of a model by crossing: a member per dimension, then Protect or Remove. The
    /// rules in force are listed. Modeless for forms, modal for a query table.
    /// </summary>
    public class ProtectionMapDialog : Form
    {
        public ListBox lbRules;
        public Dictionary<string, ComboBox> memberChoices = new Dictionary<string, ComboBox>();
        public Button btnProtect;
        public Button btnRemove;
        public bool isProtectionMapDialogOpen = false;

        private readonly Cube _cube;
        private readonly Dictionary<string, TreeMemberObject> _hierarchies;
        private readonly ProtectionMapDialogInterface _controller;
        private readonly Query _query;
        private readonly int _protectType;

        /// <summary>
        /// No query and not a data form, so applyRule builds each crossing on each table's own
        /// query.
        /// </summary>
        public ProtectionMapDialog(Cube cube, Dictionary<string, TreeMemberObject> hierarchies, Dictionary<int, CellMetadataHandler.RuleObject> rules,
            ProtectionMapDialogInterface controller, bool readOnly, Hierarchy.DimensionDisplayMode displayMode,
            Dictionary<string, MetaDataEntity.DisplayMode> memberDisplayModes, ProductState productState, int protectType)
            : this(cube, hierarchies, rules, controller, readOnly, displayMode, memberDisplayModes, productState, null, protectType, false)
        {
        }

        public ProtectionMapDialog(Cube cube, Dictionary<string, TreeMemberObject> hierarchies, Dictionary<int, CellMetadataHandler.RuleObject> rules,
            ProtectionMapDialogInterface controller, bool readOnly, Hierarchy.DimensionDisplayMode displayMode,
            Dictionary<string, MetaDataEntity.DisplayMode> memberDisplayModes, ProductState productState, Query query, int protectType, bool isDataform)
        {
            _cube = cube;
            _hierarchies = hierarchies ?? new Dictionary<string, TreeMemberObject>();
            _controller = controller;
            _query = query;
            _protectType = protectType;

            // Any protect type other than the write type is treated as visibility. This holds
            // here, in the button caption and in the rule type sent to the server.
            Text = protectType == ModelConstants.CELL_PROTECTION_PROTECT_TYPE_WRITE ? "Cell protection" : "Cell visibility";
            // 46 pixels per dimension over a base of 180, so 4 dimensions give 364.
            ClientSize = new Size(440, 180 + 46 * _hierarchies.Count);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            FlowLayoutPanel body = DialogLayout.AddBody(this);
            lbRules = DialogLayout.AddField(body, "Rules in force", new ListBox { Width = 400, Height = 80 });
            if (rules != null)
                foreach (KeyValuePair<int, CellMetadataHandler.RuleObject> kv in rules)
                    lbRules.Items.Add(kv.Key + ": " + string.Join(", ", kv.Value.memberIds.Select(d => ruleMembers(d.Key, d.Value))));
            foreach (KeyValuePair<string, TreeMemberObject> kv in _hierarchies)
            {
                Hierarchy h = kv.Value.hierarchy;
                ComboBox cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 400, Enabled = !readOnly };
                foreach (Member m in MemberText.allMembers(h))
                    cb.Items.Add(new ListItem<Member>(m, MemberText.treeCaption(h, m)));
                if (cb.Items.Count > 0)
                    cb.SelectedIndex = 0;
                // Keyed like _hierarchies, so getCrossing can look up each combo's hierarchy by
                // the same key.
                memberChoices[kv.Key] = DialogLayout.AddField(body, MemberText.caption(h, displayMode), cb);
            }
            // Laid out right to left, so Close ends up rightmost, then Remove, then Protect.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
            // DialogResult OK ends a modal ShowDialog. The click handler closes the form when it
            // is shown modeless.
            Button close = new Button { Text = "Close", Width = 80, DialogResult = DialogResult.OK };
            btnRemove = new Button { Text = "Remove", Width = 80, Enabled = !readOnly };
            btnProtect = new Button { Text = protectType == ModelConstants.CELL_PROTECTION_PROTECT_TYPE_WRITE ? "Protect" : "Hide", Width = 80, Enabled = !readOnly };
            close.Click += (s, e) => Close();
            btnProtect.Click += (s, e) => applyRule(false);
            btnRemove.Click += (s, e) => applyRule(true);
            buttons.Controls.AddRange(new Control[] { close, btnRemove, btnProtect });
            Controls.Add(buttons);
            CancelButton = close;
            // The flag is true only between the first showing and closing.
            Shown += (s, e) => isProtectionMapDialogOpen = true;
            FormClosed += (s, e) => isProtectionMapDialogOpen = false;
        }

        /// <summary>A rule's members of one dimension type as the rules list shows them: dimension=member codes.</summary>
        private string ruleMembers(int dimensionTypeId, int[] memberIds)
        {
            Hierarchy h = _cube == null ? null : _cube.getHierarchyByDimensionType(dimensionTypeId);
            // A dimension type or member the model doesn't know is shown as its number.
            return (h == null ? dimensionTypeId.ToString() : h.dimensionTypeCode) + "=" + string.Join(";", memberIds.Select(id => h == null || h.getMember(id) == null ? id.ToString() : h.getMember(id).Code));
        }

        /// <summary>The crossing of the chosen members.</summary>
        public Crossing getCrossing(Query query)
        {
            // One tuple per dimension with a selection. A dimension whose combo is empty is left
            // out of the crossing.
            List<TupleHM> tuples = new List<TupleHM>();
            foreach (KeyValuePair<string, ComboBox> kv in memberChoices)
            {
                ListItem<Member> item = kv.Value.SelectedItem as ListItem<Member>;
                if (item != null)
                    tuples.Add(new TupleHM(item.value, _hierarchies[kv.Key].hierarchy, ""));
            }
            return new Crossing(tuples.ToArray(), query);
        }

        /// <summary>Sets (or removes) the rule at the chosen crossing on the tables of this model, then refreshes them.</summary>
        public void applyRule(bool remove)
        {
            // Nothing happens without a controller or its fields.
            ProtectionMapControllerObjects fields = _controller != null ? _controller.getFields() : null;
            if (fields == null)
                return;
            List<Table> tables = new List<Table>();
            // Only tables whose query is on this dialog's model, compared by id, are used. With no
            // model, no table is touched.
            if (fields.tablesToRefresh != null)
                tables.AddRange(fields.tablesToRefresh.Where(t => t != null && t.getQuery() != null && t.getQuery().cube != null && _cube != null && t.getQuery().cube.Id == _cube.Id));
            foreach (Table t in tables)
            {
                // The dialog's query, when given, is used for every table; otherwise each table's
                // own query is used.
                Crossing crossing = getCrossing(_query ?? t.getQuery());
                // Write protection is sent as a form protection rule, anything else as a
                // visibility rule. When remove is set, the rule at the crossing is deleted instead
                // of set.
                new CellMetadataHandler().setRuleAtCrossing(fields.spi, fields.formSetId, fields.formId, t, new Crossing[] { crossing },
                    _protectType == ModelConstants.CELL_PROTECTION_PROTECT_TYPE_WRITE ? ModelConstants.CELL_PROTECTION_FORM : ModelConstants.CELL_VISIBILITY_NON_TABLE,
                    ModelConstants.CELL_PROTECTION_PROTECT_BLOCK_RULETYPE, remove);
            }
            // Tables are refreshed only after every table's rule is set, once per table.
            foreach (Table t in tables)
                t.refresh(true, false);
        }

        public void closeProtectionMapDialog()
        {
            // Close on a disposed form throws, and a modeless form is disposed when closed, so a
            // second call does nothing.
            if (!IsDisposed)
                Close();
        }
    }
}

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>
    /// One dimension of the protection map dialog: its hierarchy, the member chosen, and how it is shown.
    /// </summary>
    public class TreeMemberObject
    {
        public Hierarchy hierarchy;
        public Member member;
        public TreeMemberObject parent;
        public MetaDataEntity.DisplayMode displayMode;
        public bool expanded;
        public ProductState productState;
        public bool readOnly;
        public int protectType;

        public TreeMemberObject(Hierarchy hierarchy, Member member, TreeMemberObject parent, MetaDataEntity.DisplayMode displayMode,
            bool expanded, ProductState productState, bool readOnly, int protectType)
        {
            this.hierarchy = hierarchy;
            this.member = member;
            this.parent = parent;
            this.displayMode = displayMode;
            this.expanded = expanded;
            this.productState = productState;
            this.readOnly = readOnly;
            this.protectType = protectType;
        }
    }

    /// <summary>
    /// What the protection map dialog's controller holds: the server, the model, the form and the tables
    /// to refresh after a change.
    /// </summary>
    public class ProtectionMapControllerObjects
    {
        public ServerProviderInterface spi;
        public int vcubeId;
        public int formSetId;
        public int formId;
        public List<Com.Sas.Ses.OfficeIntegration.View.Table> tablesToRefresh;
        public Com.Sas.Ses.OfficeIntegration.View.Book book;
    }

    /// <summary>
    /// The display setting a user gave one cell of a table, kept with the table by crossing.
    /// </summary>
    public class FormatCell
    {
        /// <summary>
        /// Not serialized. crossingCodes and cubeCode carry the cell through save and load, and
        /// crossing is null after loading.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Crossing crossing;
        public string crossingCodes;
        public string cubeCode;
        public Com.Sas.Ses.OfficeIntegration.View.LocationDisplaySetting locationDisplaySetting;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor.
        /// </summary>
        public FormatCell()
        {
        }

        public FormatCell(Crossing crossing, Query query)
        {
            this.crossing = crossing;
            // The codes are copied now, so they stay with the format after crossing is dropped.
            crossingCodes = crossing != null ? crossing.crossingCodes : null;
            cubeCode = query != null ? query.cubeCode : null;
        }

        public FormatCell(TupleHM[] tuples, Query query) : this(new Crossing(tuples, query), query)
        {
        }

        /// <summary>True when this format is for the same cell: the same crossing of the same model.</summary>
        public bool equals(Crossing other, Query query)
        {
            if (other == null)
                return false;
            // The model is compared only when both codes are known. If either is null, only the
            // crossing is compared.
            if (query != null && cubeCode != null && query.cubeCode != null && cubeCode != query.cubeCode)
                return false;
            // Stored codes take precedence over the live crossing's codes. Two crossings that both
            // lack codes count as equal.
            return string.Equals(crossingCodes ?? (crossing != null ? crossing.crossingCodes : null), other.crossingCodes);
        }
    }
}
