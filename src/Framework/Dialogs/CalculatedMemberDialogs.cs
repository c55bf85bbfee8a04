// Client framework, dialogs part: the calculated member dialogs (the list of a table's calculated members,
// the wizard that creates one, the properties page that edits one).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Resources;
using System.Windows.Forms;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;

namespace Com.Sas.Ses.OfficeIntegration.Dialogs
{
    /// <summary>What the calculated member dialogs share: the hierarchy's query members and the chunk bookkeeping.</summary>
    internal static class CalculatedMemberEditing
    {
        /// <summary>
        /// Shows or removes the member on the table's axis for its hierarchy, and records the chunk so that
        /// EndCMD updates it and refreshes the table.
        /// </summary>
        internal static void setOnAxis(CalculatedMemberData cmd, Hierarchy h, string code, bool shown)
        {
            // Returns without any change when there is no query or hierarchy. hierarchyOf can give
            // null, in which case deleteSelected still removes the member from the table but
            // leaves the axis and the chunk record as they were.
            if (cmd._query == null || h == null)
                return;
            QueryHierarchy qh = cmd._query.getQueryHierarchy(h.dimensionTypeId);
            if (qh == null)
                return;
            // Works on a copy and writes a new array back. Every entry with this code is removed
            // before one is added, so the code appears at most once. For example, members [A, X,
            // B] shown again with X become [A, B, X]: the member moves to the end.
            List<QueryMember> members = qh.members != null ? new List<QueryMember>(qh.members) : new List<QueryMember>();
            members.RemoveAll(m => m.code == code);
            if (shown)
            {
                QueryMember qm = new QueryMember(code);
                qm.include = true;
                // Leaves and rollups both get the same _none constant.
                qm.includeLeaves = Com.Sas.Ses.OfficeIntegration.Model.Constants.QueryEntity_includeLeavesRollups_none;
                qm.includeRollups = Com.Sas.Ses.OfficeIntegration.Model.Constants.QueryEntity_includeLeavesRollups_none;
                members.Add(qm);
            }
            qh.members = members.ToArray();
            // Keyed by chunk, so editing several members of one chunk records it once; a later
            // call maps it to this cmd._table again.
            QueryChunk qc = cmd._query.getQueryChunkContainingHierarchy(h.dimensionTypeId);
            if (qc != null && cmd._dictAffectedTablesByQueryChunk != null)
                cmd._dictAffectedTablesByQueryChunk[qc] = cmd._table;
        }

        /// <summary>The hierarchy a calculated member belongs to, among those the dialog offers.</summary>
        internal static Hierarchy hierarchyOf(CalculatedMemberData cmd, CalculatedMember cm)
        {
            // Matches on dimensionTypeCode and the first match wins. The result is null when the
            // list or the member is missing, or when no hierarchy has that code.
            if (cmd._alHierarchy == null || cm == null)
                return null;
            foreach (Hierarchy h in cmd._alHierarchy)
                if (h.dimensionTypeCode == cm.dimTypeCode)
                    return h;
            return null;
        }

        /// <summary>
        /// A blank or whitespace-only formula is refused before validateFormula is called.
        /// Otherwise the reason that validateFormula gives is shown, or a generic text if the
        /// reason is empty. Each message box carries the owner's caption.
        /// </summary>
        internal static bool validate(Form owner, CalculatedMemberData cmd, string formula)
        {
            string reason;
            if (string.IsNullOrWhiteSpace(formula))
            {
                Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show("Enter a formula.", owner.Text);
                return false;
            }
            if (!cmd._cmhi.validateFormula(formula, out reason, cmd))
            {
                Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show(string.IsNullOrEmpty(reason) ? "The formula is not valid." : reason, owner.Text);
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Lists the table's calculated members: new (wizard), edit (properties), delete.
    /// </summary>
    public class CalculatedMembersDialog : Form
    {
        public ListBox lbMembers;
        public Button btnNew;
        public Button btnEdit;
        public Button btnDelete;
        private readonly CalculatedMemberData _cmd;
        /// <summary>
        /// Set when the list closes to open the wizard or the properties page, so that its
        /// OnFormClosed does not call EndCMD.
        /// </summary>
        private bool _handedOver = false;

        public CalculatedMembersDialog(CalculatedMemberData cmd)
        {
            _cmd = cmd;
            Text = "Calculated members";
            ClientSize = new Size(420, 300);
            DialogLayout.AddOkCancel(this, null);
            lbMembers = new ListBox { Location = new Point(8, 8), Size = new Size(300, 240), IntegralHeight = false };
            btnNew = new Button { Text = "New...", Location = new Point(320, 8), Width = 90 };
            btnEdit = new Button { Text = "Edit...", Location = new Point(320, 40), Width = 90 };
            btnDelete = new Button { Text = "Delete", Location = new Point(320, 72), Width = 90 };
            Controls.AddRange(new Control[] { lbMembers, btnNew, btnEdit, btnDelete });
            btnNew.Click += (s, e) => newMember();
            btnEdit.Click += (s, e) => editSelected();
            btnDelete.Click += (s, e) => deleteSelected();
            fill();
        }

        private void fill()
        {
            lbMembers.Items.Clear();
            // With no data or table, cms is null and the list stays empty with nothing selected.
            CalculatedMember[] cms = (_cmd != null && _cmd._table != null) ? _cmd._table.getCalculatedMembers() : null;
            if (cms != null)
                foreach (CalculatedMember cm in cms)
                    lbMembers.Items.Add(new ListItem<CalculatedMember>(cm, cm.code + "  (" + cm.dimTypeCode + ")"));
            if (lbMembers.Items.Count > 0)
                lbMembers.SelectedIndex = 0;
        }

        /// <summary>Closes the list and opens the wizard for a new member.</summary>
        public void newMember()
        {
            // Cleared so the wizard starts blank: its constructor fills the code only from a
            // non-null _cm, and the formula from _strFormula or the member.
            _cmd._cm = null;
            _cmd._strFormula = null;
            // Must be set before Close, which raises OnFormClosed; the wizard is shown only after
            // the list has closed.
            _handedOver = true;
            DialogResult = DialogResult.OK;
            Close();
            _cmd._cmhi.ShowWizard(_cmd);
        }

        /// <summary>Closes the list and opens the properties of the selected member.</summary>
        public void editSelected()
        {
            ListItem<CalculatedMember> item = lbMembers.SelectedItem as ListItem<CalculatedMember>;
            if (item == null)
                return;
            _cmd._cm = item.value;
            // The properties page disables the dimension box, so this preselects the member's
            // hierarchy. When it is null, the constructor falls back to _defaultHierarchy and then
            // to the first entry.
            _cmd._selectedHierarchy = CalculatedMemberEditing.hierarchyOf(_cmd, item.value);
            // Null so the page shows the member's formulaUserLocale instead of leftover text.
            _cmd._strFormula = null;
            _handedOver = true;
            DialogResult = DialogResult.OK;
            Close();
            _cmd._cmhi.ShowProperties(_cmd);
        }

        /// <summary>Removes the selected member from the table and from its axis.</summary>
        public void deleteSelected()
        {
            ListItem<CalculatedMember> item = lbMembers.SelectedItem as ListItem<CalculatedMember>;
            if (item == null)
                return;
            // Replaces the table's array with one that lacks the selected member, compared with
            // !=.
            _cmd._table.calculatedMembers = _cmd._table.getCalculatedMembers().Where(cm => cm != item.value).ToArray();
            // shown=false takes the code off its axis and records the chunk so EndCMD updates it.
            CalculatedMemberEditing.setOnAxis(_cmd, CalculatedMemberEditing.hierarchyOf(_cmd, item.value), item.value.code, false);
            // Refilling selects the first remaining member, if there is one.
            fill();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // EndCMD runs for any close that did not hand over to another dialog, whether by OK,
            // Cancel or the window's close box.
            if (!_handedOver && _cmd != null)
                _cmd._cmhi.EndCMD(_cmd);
        }
    }

    /// <summary>
    /// Creates a calculated member: its dimension, code and formula. The formula can be built by picking
    /// cells in the sheet.
    /// </summary>
    public class CalculatedMemberWizard : Form
    {
        /// <summary>The strings of the calculated member dialogs, by key.</summary>
        public class ResMgr
        {
            /// <summary>
            /// The lookup falls back to the key itself when the string is absent or the resources
            /// cannot be found.
            /// </summary>
            private static readonly ResourceManager _rm = new ResourceManager("PririTor.Translate", typeof(CalculatedMemberWizard).Assembly);

            public static string GetString(string key)
            {
                string s = null;
                try
                {
                    s = _rm.GetString(key);
                }
                catch (MissingManifestResourceException)
                {
                }
                return s ?? key;
            }
        }

        public ComboBox cbHierarchy;
        public TextBox tbCode;
        public TextBox tbFormula;
        public Button btnSelectCells;
        protected readonly CalculatedMemberData _cmd;
        /// <summary>
        /// Once selectCells sets it, OnFormClosed no longer calls EndCMD for this form.
        /// </summary>
        private bool _toSelector = false;

        public CalculatedMemberWizard(CalculatedMemberData cmd)
        {
            _cmd = cmd;
            Text = "New calculated member";
            ClientSize = new Size(420, 260);
            // finish is handed to the layout as the OK action, and the first returned button is
            // relabelled Finish.
            DialogLayout.AddOkCancel(this, finish)[0].Text = "Finish";
            FlowLayoutPanel body = DialogLayout.AddBody(this);
            cbHierarchy = DialogLayout.AddField(body, "Dimension", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 380 });
            tbCode = DialogLayout.AddField(body, "Code", new TextBox { Width = 380 });
            tbFormula = DialogLayout.AddField(body, "Formula", new TextBox { Width = 380 });
            btnSelectCells = DialogLayout.AddField(body, null, new Button { Text = "Select cells...", Width = 120 });
            // The lambda reads the virtual isProperties at click time, so the properties page
            // passes true.
            btnSelectCells.Click += (s, e) => selectCells(isProperties);

            // A hierarchy listed twice in _alHierarchy gets one entry. The preselection prefers
            // _selectedHierarchy over _defaultHierarchy.
            HashSet<Hierarchy> seen = new HashSet<Hierarchy>();
            if (cmd._alHierarchy != null)
            {
                foreach (Hierarchy h in cmd._alHierarchy)
                {
                    if (!seen.Add(h))
                        continue;
                    int i = cbHierarchy.Items.Add(new ListItem<Hierarchy>(h, MemberText.caption(h, Hierarchy.DimensionDisplayMode.All)));
                    if (h == (cmd._selectedHierarchy ?? cmd._defaultHierarchy))
                        cbHierarchy.SelectedIndex = i;
                }
            }
            if (cbHierarchy.SelectedIndex < 0 && cbHierarchy.Items.Count > 0)
                cbHierarchy.SelectedIndex = 0;
            if (cmd._cm != null)
                tbCode.Text = cmd._cm.code;
            // Precedence: _strFormula, the text kept across the cell selector; then the member's
            // formula; then empty. The last ?? covers a member whose formulaUserLocale is null.
            tbFormula.Text = cmd._strFormula ?? (cmd._cm != null ? cmd._cm.formulaUserLocale : "") ?? "";
        }

        /// <summary>True for the properties page, so the cell selector comes back to it.</summary>
        protected virtual bool isProperties
        {
            get { return false; }
        }

        protected Hierarchy selectedHierarchy
        {
            get
            {
                ListItem<Hierarchy> item = cbHierarchy.SelectedItem as ListItem<Hierarchy>;
                return item != null ? item.value : null;
            }
        }

        /// <summary>Hides the dialog and lets the user pick cells; the selector opens the dialog again.</summary>
        protected void selectCells(bool fromProperties)
        {
            // Stores the typed formula and chosen hierarchy in _cmd, so a dialog built again from
            // it shows them.
            _cmd._strFormula = tbFormula.Text;
            _cmd._selectedHierarchy = selectedHierarchy;
            // Records which page asked for the cells.
            _cmd._bStartAtPropertiesFormula = fromProperties;
            _toSelector = true;
            _cmd._cmhi.showSelector(this, _cmd);
        }

        protected virtual bool finish()
        {
            Hierarchy h = selectedHierarchy;
            string code = tbCode.Text.Trim();
            if (h == null || code.Length == 0)
            {
                Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show("Choose the dimension and enter a code.", Text);
                return false;
            }
            // Only new members are checked. A true result from isValidMemberCode is treated as the
            // code being taken, and the wizard stays open.
            if (_cmd._cm == null && _cmd._cmhi.isValidMemberCode(code, h))
            {
                Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show("A member with this code already exists.", Text);
                return false;
            }
            // An edited member is reused and a new one is created. Both are put in _cmd with its
            // hierarchy before validate runs, so validateFormula receives that state.
            CalculatedMember cm = _cmd._cm ?? new CalculatedMember();
            bool isNew = _cmd._cm == null;
            cm.code = code;
            cm.dimTypeCode = h.dimensionTypeCode;
            if (_cmd._query != null)
                cm.cubeCode = _cmd._query.cubeCode;
            _cmd._cm = cm;
            _cmd._selectedHierarchy = h;
            string formula = tbFormula.Text.Trim();
            if (!CalculatedMemberEditing.validate(this, _cmd, formula))
            {
                // A new member is taken out of _cmd again, so a retry is still treated as new and
                // repeats the code check. An edited member keeps the code and dimension just
                // assigned.
                if (isNew)
                    _cmd._cm = null;
                return false;
            }
            cm.formulaUserLocale = formula;
            _cmd._strFormula = formula;
            // The member joins the table's list only once its formula has passed validation.
            if (isNew)
                _cmd._table.calculatedMembers = _cmd._table.getCalculatedMembers().Concat(new CalculatedMember[] { cm }).ToArray();
            // Puts the code on its hierarchy's axis and records the chunk so EndCMD refreshes the
            // table.
            CalculatedMemberEditing.setOnAxis(_cmd, h, code, true);
            return true;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Skipped once the cell selector was opened from this form.
            if (!_toSelector)
                _cmd._cmhi.EndCMD(_cmd);
        }
    }

    /// <summary>
    /// Edits the formula of an existing calculated member.
    /// </summary>
    public class CalculatedMemberProperties : CalculatedMemberWizard
    {
        public CalculatedMemberProperties(CalculatedMemberData cmd)
            : base(cmd)
        {
            Text = "Calculated member properties";
            // The code and dimension are fixed here; only the formula can change.
            tbCode.ReadOnly = true;
            cbHierarchy.Enabled = false;
        }

        protected override bool isProperties
        {
            get { return true; }
        }

        protected override bool finish()
        {
            // Without a member there is nothing to save, and the page stays open.
            if (_cmd._cm == null)
                return false;
            // The disabled box still holds the preselected hierarchy; if it is empty, the
            // hierarchy is looked up from the member's dimension.
            Hierarchy h = selectedHierarchy ?? CalculatedMemberEditing.hierarchyOf(_cmd, _cmd._cm);
            _cmd._selectedHierarchy = h;
            string formula = tbFormula.Text.Trim();
            if (!CalculatedMemberEditing.validate(this, _cmd, formula))
                return false;
            _cmd._cm.formulaUserLocale = formula;
            _cmd._strFormula = formula;
            // Re-showing the member records its chunk, so EndCMD updates it with the new formula.
            CalculatedMemberEditing.setOnAxis(_cmd, h, _cmd._cm.code, true);
            return true;
        }
    }
}
