// Client framework, dialogs part: the supplemental table, allocation and analytics wizards.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using Excel = Microsoft.Office.Interop.Excel;

namespace Com.Sas.Ses.OfficeIntegration.Dialogs
{
    /// <summary>
    /// Inserts a supplemental (detail schedule) table on a table of the book: the source table, the
    /// dimension the details hang off, the measure dimension and its members, the accounts supplemented,
    /// and the provider of the detail data.
    /// </summary>
    public class SupplementalTableWizard : Form
    {
        /// <summary>The code of the detail data provider built into the server.</summary>
        public const string BuiltInFMProviderCode = "FM";

        /// <summary>
        /// Lists only tables of the book that are a Table but not a SupplementalTable and that had
        /// a query when the wizard opened, so sourceCube can call getQuery on the selected one
        /// without a null check.
        /// </summary>
        public ComboBox cbSourceTable;
        public ComboBox cbDetailHierarchy;
        public ComboBox cbMeasureHierarchy;
        public CheckedListBox clbMeasureMembers;
        public CheckBox cbTopDown;
        public CheckBox cbEverything;
        public CheckedListBox clbAccounts;
        public ComboBox cbScope;
        public TextBox tbProviderCode;

        /// <summary>
        /// Only read in finish, never set in this class; when it is true and the built-in provider
        /// is chosen, finish logs a debug message and still completes.
        /// </summary>
        public bool FMProviderSuppScheduleExists = false;
        /// <summary>
        /// These result fields keep their defaults until finish succeeds; a caller should read them
        /// only after the dialog closes through Finish.
        /// </summary>
        public Table sourceTable;
        public SupplementalDataProviderInterface sdpi;
        public Hierarchy detailSourceHierarchy;
        public Hierarchy measureSourceHierarchy;
        public Member[] measureMembers;
        public string[] providerValidSlicerDimensionTypeCodes;
        public string supplementalDataProviderCode;
        /// <summary>The measure members' names by code, for the server-provided details.</summary>
        public Dictionary<string, string> dictFMMemInfo;
        public SupplementalDetailsScope detailsScope = SupplementalDetailsScope.Undefined;
        public bool topDown;
        public bool isEverythingSupplemented;
        public Member[] sourceAccMembers;

        /// <summary>
        /// Kept for finish, which asks the book to create the supplemental data provider for the
        /// chosen code and passes the application along.
        /// </summary>
        private readonly Book _book;
        private readonly Excel.Application _app;

        /// <summary>
        /// Builds the form, fills the scope list, wires the change handlers and only then fills the
        /// source tables, so that preselecting the first table runs sourceChanged, which in turn
        /// preselects a measure dimension and runs measureChanged.
        /// </summary>
        public SupplementalTableWizard(Book book, Excel.Application app, bool offline)
        {
            _book = book;
            _app = app;
            Text = "Insert supplemental table";
            ClientSize = new Size(420, 600);
            // AddOkCancel returns the buttons with OK first; it is relabelled Finish, and finish
            // is the callback handed in for it.
            DialogLayout.AddOkCancel(this, finish)[0].Text = "Finish";
            FlowLayoutPanel body = DialogLayout.AddBody(this);
            cbSourceTable = DialogLayout.AddField(body, "Source table", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 380 });
            cbDetailHierarchy = DialogLayout.AddField(body, "Detail dimension (rows)", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 380 });
            cbMeasureHierarchy = DialogLayout.AddField(body, "Measure dimension (columns)", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 380 });
            clbMeasureMembers = DialogLayout.AddField(body, "Measures", new CheckedListBox { Width = 380, Height = 110, CheckOnClick = true });
            cbTopDown = DialogLayout.AddField(body, null, new CheckBox { Text = "Top down", AutoSize = true });
            cbEverything = DialogLayout.AddField(body, null, new CheckBox { Text = "Supplement every account", AutoSize = true, Checked = true });
            clbAccounts = DialogLayout.AddField(body, "Accounts supplemented", new CheckedListBox { Width = 380, Height = 90, CheckOnClick = true, Enabled = false });
            cbScope = DialogLayout.AddField(body, "Details scope", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 });
            tbProviderCode = DialogLayout.AddField(body, "Detail data provider", new TextBox { Text = BuiltInFMProviderCode, Width = 200 });

            // Every SupplementalDetailsScope value becomes an item in declaration order, and the
            // first is preselected, so detailsScope ends up as that first value unless the user
            // picks another.
            foreach (SupplementalDetailsScope scope in Enum.GetValues(typeof(SupplementalDetailsScope)))
                cbScope.Items.Add(scope);
            if (cbScope.Items.Count > 0)
                cbScope.SelectedIndex = 0;
            // Both checkbox handlers compute the same expression, so the account list is enabled
            // only while neither Supplement every account nor Top down is checked; it starts
            // disabled because Supplement every account starts checked.
            cbEverything.CheckedChanged += (s, e) => clbAccounts.Enabled = !cbEverything.Checked && !cbTopDown.Checked;
            cbTopDown.CheckedChanged += (s, e) => clbAccounts.Enabled = !cbEverything.Checked && !cbTopDown.Checked;
            // Wired before the tables are added so that setting SelectedIndex below fills the
            // dimension, measure and account lists.
            cbSourceTable.SelectedIndexChanged += (s, e) => sourceChanged();
            cbMeasureHierarchy.SelectedIndexChanged += (s, e) => measureChanged();

            if (book != null && book.views != null)
                foreach (Com.Sas.Ses.OfficeIntegration.View.View v in book.views)
                    if (v is Table && !(v is SupplementalTable) && ((Table)v).getQuery() != null)
                        cbSourceTable.Items.Add(new ListItem<Table>((Table)v, ((Table)v).name));
            // With no qualifying table nothing is selected, every other list stays empty and
            // finish refuses to complete.
            if (cbSourceTable.Items.Count > 0)
                cbSourceTable.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the model of the selected table's query, or null when no table is selected.
        /// </summary>
        private Cube sourceCube()
        {
            ListItem<Table> t = cbSourceTable.SelectedItem as ListItem<Table>;
            return t != null ? t.value.getQuery().cube : null;
        }

        /// <summary>
        /// Refills both dimension lists with every hierarchy of the source model, in the same
        /// order, plus the account list from the model's account hierarchy. The detail list
        /// defaults to the first hierarchy and the measure list to the second, so the two differ by
        /// default; with a single hierarchy no measure dimension is selected and finish rejects the
        /// choice.
        /// </summary>
        private void sourceChanged()
        {
            cbDetailHierarchy.Items.Clear();
            cbMeasureHierarchy.Items.Clear();
            clbAccounts.Items.Clear();
            Cube cube = sourceCube();
            if (cube == null || cube.hierarchies == null)
                return;
            foreach (Hierarchy h in cube.hierarchies)
            {
                string caption = MemberText.caption(h, Hierarchy.DimensionDisplayMode.All);
                cbDetailHierarchy.Items.Add(new ListItem<Hierarchy>(h, caption));
                cbMeasureHierarchy.Items.Add(new ListItem<Hierarchy>(h, caption));
            }
            if (cbDetailHierarchy.Items.Count > 0)
                cbDetailHierarchy.SelectedIndex = 0;
            // Selecting the measure dimension here runs measureChanged through its handler, so the
            // measure members follow the new source table.
            if (cbMeasureHierarchy.Items.Count > 1)
                cbMeasureHierarchy.SelectedIndex = 1;
            Hierarchy account = cube.getAccountHierarchy();
            foreach (Member m in MemberText.allMembers(account))
                clbAccounts.Items.Add(new ListItem<Member>(m, MemberText.treeCaption(account, m)));
        }

        /// <summary>
        /// Lists every member of the selected measure dimension, each checked by default, so finish
        /// keeps all measures unless the user unchecks some.
        /// </summary>
        private void measureChanged()
        {
            clbMeasureMembers.Items.Clear();
            ListItem<Hierarchy> h = cbMeasureHierarchy.SelectedItem as ListItem<Hierarchy>;
            if (h == null)
                return;
            foreach (Member m in MemberText.allMembers(h.value))
                clbMeasureMembers.Items.Add(new ListItem<Member>(m, MemberText.treeCaption(h.value, m)), true);
        }

        /// <summary>
        /// Validates the choices, then copies them into the public result fields, creating the data
        /// provider last once every other field is set; returns false to reject the Finish click.
        /// The slicer type codes are those of every hierarchy except the two chosen, so a model
        /// with five hierarchies yields three codes.
        /// </summary>
        private bool finish()
        {
            ListItem<Table> t = cbSourceTable.SelectedItem as ListItem<Table>;
            ListItem<Hierarchy> detail = cbDetailHierarchy.SelectedItem as ListItem<Hierarchy>;
            ListItem<Hierarchy> measure = cbMeasureHierarchy.SelectedItem as ListItem<Hierarchy>;
            // Comparing the two hierarchy objects rejects the same dimension chosen for both rows
            // and columns.
            if (t == null || detail == null || measure == null || detail.value == measure.value)
            {
                Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show("Choose a source table and two different dimensions for the details and the measures.", Text);
                return false;
            }
            if (clbMeasureMembers.CheckedItems.Count == 0)
            {
                Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show("Choose at least one measure.", Text);
                return false;
            }
            string providerCode = tbProviderCode.Text.Trim();
            // An empty code or the built-in code both count as the built-in provider; " FM " trims
            // to "FM" and counts too.
            bool builtIn = providerCode.Length == 0 || providerCode == BuiltInFMProviderCode;
            if (builtIn && FMProviderSuppScheduleExists)
            {
                // The server keeps one detail schedule per form; a second table shares it.
                Global.DebugMessage("A supplemental schedule of the built-in provider already exists; the new table shares it.");
            }

            sourceTable = t.value;
            detailSourceHierarchy = detail.value;
            measureSourceHierarchy = measure.value;
            measureMembers = clbMeasureMembers.CheckedItems.Cast<ListItem<Member>>().Select(i => i.value).ToArray();
            // Keyed by member code, so of two measures sharing a code only the name of the later
            // one is kept.
            dictFMMemInfo = new Dictionary<string, string>();
            foreach (Member m in measureMembers)
                dictFMMemInfo[m.Code] = m.Name;
            Cube cube = sourceCube();
            providerValidSlicerDimensionTypeCodes = cube.hierarchies
                .Where(h => h != detailSourceHierarchy && h != measureSourceHierarchy)
                .Select(h => h.dimensionTypeCode).ToArray();
            // Normalises the empty code to the built-in code, so the provider is always created
            // with a non-empty code.
            supplementalDataProviderCode = builtIn ? BuiltInFMProviderCode : providerCode;
            topDown = cbTopDown.Checked;
            isEverythingSupplemented = cbEverything.Checked;
            // The checked accounts are read whatever the state of the two checkboxes;
            // isEverythingSupplemented and topDown tell the caller whether this list applies.
            sourceAccMembers = clbAccounts.CheckedItems.Cast<ListItem<Member>>().Select(i => i.value).ToArray();
            // Falls back to Undefined when nothing is selected in the scope list.
            detailsScope = cbScope.SelectedItem is SupplementalDetailsScope ? (SupplementalDetailsScope)cbScope.SelectedItem : SupplementalDetailsScope.Undefined;
            sdpi = _book.createSupplementalDataProvider(supplementalDataProviderCode, _app);
            return true;
        }

        /// <summary>The model the details belong to.</summary>
        public SupplementalDataModelEnvironment getSupplementalDataModelEnvironment()
        {
            // Before finish succeeds sourceTable is null and the environment is returned without a
            // model code.
            SupplementalDataModelEnvironment env = new SupplementalDataModelEnvironment();
            Cube cube = sourceTable != null ? sourceTable.getQuery().cube : null;
            if (cube != null)
                env.modelCode = cube.Code;
            return env;
        }

        /// <summary>The user the details are read and written for.</summary>
        public SupplementalDataUserEnvironment getSupplementalDataUserEnvironment()
        {
            // A fresh instance; no field of it is set here.
            return new SupplementalDataUserEnvironment();
        }
    }

    /// <summary>
    /// Allocates the value of a cell to members of the target dimension: evenly with an offset, or in
    /// proportion to the values of a weighting model at the chosen driver members.
    /// </summary>
    public class AllocationWizard : Form
    {
        /// <summary>
        /// NONE goes with the Evenly radio button and PROPORTIONALLY with the weighting-model one,
        /// as finish maps them.
        /// </summary>
        public enum AllocationRules
        {
            NONE,
            PROPORTIONALLY
        }

        public TextBox tbValue;
        public CheckedListBox clbTargets;
        public RadioButton rbEven;
        public RadioButton rbProportional;
        public ComboBox cbWeightModel;
        public CheckedListBox clbDrivers;

        /// <summary>
        /// Starts as the constructor's value and is replaced by the parsed text of the value box
        /// when finish succeeds.
        /// </summary>
        public double allocateValue;
        public Member[] allocateTargets = new Member[0];
        public AllocationRules allocationRule = AllocationRules.NONE;
        public Cube allocationWeightByModel;
        /// <summary>Dimension ids of the drivers of a proportional allocation.</summary>
        public int[] driverDimensions = new int[0];
        /// <summary>The member id of each driver dimension.</summary>
        public int[] driverMembers = new int[0];

        /// <summary>
        /// Parallel to _crossingHierarchies: index i pairs hierarchy i with its member i, and the
        /// driver list stores that index.
        /// </summary>
        private readonly Member[] _crossingMembers;
        private readonly Hierarchy[] _crossingHierarchies;

        /// <summary>
        /// Fills the target members, the weighting models and the drivers; the weighting controls
        /// start disabled and follow the Proportional radio button.
        /// </summary>
        public AllocationWizard(double allocateValue, QueryHierarchy queryHierarchy, Query query, Member[] crossingMembers,
            Hierarchy[] crossingHierarchies, PririTor.TableController.AllocationHierarchy allocationHierarchy, Table table, bool isSlicer, ProductState productState)
        {
            this.allocateValue = allocateValue;
            // Nulls become empty arrays, so the driver loop and the index lookups in finish need
            // no null checks.
            _crossingMembers = crossingMembers ?? new Member[0];
            _crossingHierarchies = crossingHierarchies ?? new Hierarchy[0];

            Text = "Allocate";
            ClientSize = new Size(420, 560);
            DialogLayout.AddOkCancel(this, finish)[0].Text = "Finish";
            FlowLayoutPanel body = DialogLayout.AddBody(this);
            // Shown in the current culture so finish can parse it back with the same culture.
            tbValue = DialogLayout.AddField(body, "Value to allocate", new TextBox { Text = allocateValue.ToString(CultureInfo.CurrentCulture), Width = 200 });
            clbTargets = DialogLayout.AddField(body, "Allocate to", new CheckedListBox { Width = 380, Height = 150, CheckOnClick = true });
            rbEven = DialogLayout.AddField(body, "Rule", new RadioButton { Text = "Evenly, offsetting the source", AutoSize = true, Checked = true });
            rbProportional = DialogLayout.AddField(body, null, new RadioButton { Text = "In proportion to a weighting model", AutoSize = true });
            cbWeightModel = DialogLayout.AddField(body, "Weighting model", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 380, Enabled = false });
            clbDrivers = DialogLayout.AddField(body, "Drivers", new CheckedListBox { Width = 380, Height = 100, CheckOnClick = true, Enabled = false });
            // Only the Proportional button's change is handled; the model and driver lists are
            // enabled exactly while it is checked.
            rbProportional.CheckedChanged += (s, e) =>
            {
                cbWeightModel.Enabled = rbProportional.Checked;
                clbDrivers.Enabled = rbProportional.Checked;
            };

            // The targets: the members the allocation dimension offers at the source.
            Member[] targets = null;
            // Prefers the members the query hierarchy can navigate to in the query's model; only
            // when that yields none does it fall back to every member of the allocation hierarchy.
            if (queryHierarchy != null && query != null && query.cube != null)
                targets = queryHierarchy.getNavigableMembersFlat(query.cube, query);
            if ((targets == null || targets.Length == 0) && allocationHierarchy != null)
                targets = MemberText.allMembers(allocationHierarchy.hierarchy);
            // With neither source available the target list stays empty, and finish refuses to
            // complete.
            foreach (Member m in targets ?? new Member[0])
                clbTargets.Items.Add(new ListItem<Member>(m, MemberText.caption(m)));

            // Lists every model of the table's book and preselects the one whose Id matches the
            // query's model; otherwise the first model is selected.
            Cube[] cubes = (table != null && table.book != null) ? table.book.getCubes() : null;
            if (cubes != null)
            {
                foreach (Cube c in cubes)
                {
                    int i = cbWeightModel.Items.Add(new ListItem<Cube>(c, c.Code));
                    if (query != null && query.cube != null && c.Id == query.cube.Id)
                        cbWeightModel.SelectedIndex = i;
                }
            }
            if (cbWeightModel.SelectedIndex < 0 && cbWeightModel.Items.Count > 0)
                cbWeightModel.SelectedIndex = 0;

            // Drivers are listed only for indices present in both arrays, so three hierarchies
            // with two members give two drivers; each item carries its index i for finish.
            for (int i = 0; i < _crossingHierarchies.Length && i < _crossingMembers.Length; i++)
                clbDrivers.Items.Add(new ListItem<int>(i, MemberText.caption(_crossingHierarchies[i], Hierarchy.DimensionDisplayMode.All) + ": " + MemberText.caption(_crossingMembers[i])));
        }

        /// <summary>
        /// Parses the value, requires at least one target, records the rule and model, and for a
        /// proportional rule turns the checked driver indices into two parallel arrays; returns
        /// false to keep the wizard open.
        /// </summary>
        private bool finish()
        {
            double value;
            // Float plus AllowThousands accepts separators, so "1,234.5" under an en-US culture
            // parses to 1234.5.
            if (!double.TryParse(tbValue.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value))
            {
                Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show("Enter a number to allocate.", Text);
                return false;
            }
            if (clbTargets.CheckedItems.Count == 0)
            {
                Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show("Choose the members to allocate to.", Text);
                return false;
            }
            allocateValue = value;
            allocateTargets = clbTargets.CheckedItems.Cast<ListItem<Member>>().Select(i => i.value).ToArray();
            allocationRule = rbProportional.Checked ? AllocationRules.PROPORTIONALLY : AllocationRules.NONE;
            ListItem<Cube> model = cbWeightModel.SelectedItem as ListItem<Cube>;
            allocationWeightByModel = model != null ? model.value : null;
            if (allocationRule == AllocationRules.PROPORTIONALLY)
            {
                if (allocationWeightByModel == null)
                {
                    Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show("Choose the weighting model.", Text);
                    return false;
                }
                // For checked driver indices {0, 2}, driverDimensions becomes the dimension ids of
                // hierarchies 0 and 2 and driverMembers the ids of members 0 and 2, in the same
                // order; no checked driver gives two empty arrays.
                int[] chosen = clbDrivers.CheckedItems.Cast<ListItem<int>>().Select(i => i.value).ToArray();
                driverDimensions = chosen.Select(i => (int)_crossingHierarchies[i].dimensionDTO.ID).ToArray();
                driverMembers = chosen.Select(i => _crossingMembers[i].Id).ToArray();
            }
            else
            {
                // An even allocation clears the driver arrays so values from an earlier
                // proportional finish do not remain.
                driverDimensions = new int[0];
                driverMembers = new int[0];
            }
            return true;
        }
    }

    /// <summary>
    /// The automatic allocation settings of a table: the model whose values weight the allocation and the
    /// dimensions whose members may be edited.
    /// </summary>
    public class AllocationWeighting : Form
    {
        public ComboBox cbModel;
        public CheckedListBox clbEditable;
        /// <summary>The code of the weighting model chosen.</summary>
        public string CubeCode;

        /// <summary>
        /// Holds the caller's dictionary itself, so the allowEdits values written on OK reach the
        /// caller's entries; a null argument gives a fresh empty one.
        /// </summary>
        private readonly Dictionary<string, AllocHierarchyMember> _hierarchies;

        /// <summary>
        /// The model list is enabled in budget create mode or when more than one model is offered,
        /// and the editable-dimension list only in budget create mode.
        /// </summary>
        public AllocationWeighting(Table table, Dictionary<string, AllocHierarchyMember> allocHierDict, List<Cube> cubeList, bool budgetCreateMode)
        {
            _hierarchies = allocHierDict ?? new Dictionary<string, AllocHierarchyMember>();
            Text = "Allocation weights";
            ClientSize = new Size(380, 330);
            DialogLayout.AddOkCancel(this, () =>
            {
                ListItem<Cube> model = cbModel.SelectedItem as ListItem<Cube>;
                CubeCode = model != null ? model.value.Code : CubeCode;
                // Every item's key came from _hierarchies, so the lookup finds an entry; each
                // entry's allowEdits is overwritten with the item's checked state, even when the
                // list is disabled.
                for (int i = 0; i < clbEditable.Items.Count; i++)
                {
                    string key = ((ListItem<string>)clbEditable.Items[i]).value;
                    _hierarchies[key].allowEdits = clbEditable.GetItemChecked(i);
                }
                return true;
            });
            FlowLayoutPanel body = DialogLayout.AddBody(this);
            cbModel = DialogLayout.AddField(body, "Weighting model", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 340, Enabled = budgetCreateMode || (cubeList != null && cubeList.Count > 1) });
            clbEditable = DialogLayout.AddField(body, "Dimensions whose members may be edited", new CheckedListBox { Width = 340, Height = 180, CheckOnClick = true, Enabled = budgetCreateMode });
            // Null models are skipped, so the list can be shorter than cubeList.
            if (cubeList != null)
                foreach (Cube c in cubeList)
                    if (c != null)
                        cbModel.Items.Add(new ListItem<Cube>(c, c.Code));
            if (cbModel.Items.Count > 0)
            {
                cbModel.SelectedIndex = 0;
                CubeCode = ((ListItem<Cube>)cbModel.Items[0]).value.Code;
            }
            // One item per dictionary entry, captioned and keyed by the entry's key and checked as
            // its allowEdits is.
            foreach (KeyValuePair<string, AllocHierarchyMember> kv in _hierarchies)
                clbEditable.Items.Add(new ListItem<string>(kv.Key, kv.Key), kv.Value.allowEdits);
        }
    }

    /// <summary>
    /// Shows the forecast prompts the server sent for the table and lets the user set them; OK runs the forecast
    /// they describe (Periods ahead) on the server, over the table's data, and publishes its output where the
    /// document manager asks.
    /// </summary>
    public class ForecastWizard : Form
    {
        /// <summary>The prompts by name, with the values the user left.</summary>
        public Dictionary<string, string> promptValues = new Dictionary<string, string>();
        /// <summary>
        /// The base of the default output name, taken without its extension.
        /// </summary>
        public string workbookName;
        /// <summary>
        /// One text box per prompt, under the same key as in promptValues, so OK can copy the texts
        /// back.
        /// </summary>
        private readonly Dictionary<string, TextBox> _boxes = new Dictionary<string, TextBox>();

        /// <summary>
        /// Builds one text box per prompt read from the XML; OK copies the texts into promptValues
        /// and returns whatever forecast returns, so a false result keeps the dialog from closing
        /// through OK.
        /// </summary>
        public ForecastWizard(Table table, string promptValsXML, ServerProviderInterface server, object applicationController,
            out bool showDialog, DocumentManagerInterface documentManager, string workbookName)
        {
            this.workbookName = workbookName;
            Text = "Forecast";
            ClientSize = new Size(400, 360);
            DialogLayout.AddOkCancel(this, () =>
            {
                foreach (KeyValuePair<string, TextBox> kv in _boxes)
                    promptValues[kv.Key] = kv.Value.Text;
                return forecast(table, server, documentManager);
            });
            FlowLayoutPanel body = DialogLayout.AddBody(this);
            if (table != null)
                body.Controls.Add(new Label { Text = "Table: " + table.name, AutoSize = true });
            readPrompts(promptValsXML);
            foreach (KeyValuePair<string, string> kv in promptValues)
                _boxes[kv.Key] = DialogLayout.AddField(body, kv.Key, new TextBox { Text = kv.Value, Width = 360 });
            // Tells the caller whether to show the dialog: only when there is a table and at least
            // one prompt.
            showDialog = table != null && promptValues.Count > 0;
        }

        /// <summary>A series a row of the table's data over the time members of its columns (or a column over those of its
        /// rows), forecast by the server for the periods of the prompt; the output (series, period, value a line) is
        /// published under the name and folder the document manager asks for. False when the prompt is no number.</summary>
        private bool forecast(Table table, ServerProviderInterface server, DocumentManagerInterface documentManager)
        {
            // The Periods prompt must parse as an integer of at least 1; "6" gives six forecast
            // periods, while a missing prompt, "abc" or "0" returns false.
            int periods;
            string text;
            if (!promptValues.TryGetValue("Periods", out text) || !int.TryParse(text, out periods) || periods < 1)
                return false;
            // A table lacking a row header, a column header or a data chunk returns true without
            // calling the server or publishing anything.
            Chunk[] chunks = table.chunks ?? new Chunk[0];
            HeaderChunk rows = chunks.OfType<HeaderChunk>().FirstOrDefault(c => c.type == Chunk.ChunkType.ROWAXIS);
            HeaderChunk columns = chunks.OfType<HeaderChunk>().FirstOrDefault(c => c.type == Chunk.ChunkType.COLUMNAXIS);
            Chunk data = chunks.FirstOrDefault(c => c.type == Chunk.ChunkType.DATA);
            if (rows == null || columns == null || data == null)
                return true;
            // Takes the last row of the column header and the last column of the row header, the
            // innermost member of each column and row.
            Member[] across = Enumerable.Range(0, columns.members.GetLength(1)).Select(c => columns.members[columns.members.GetLength(0) - 1, c]).ToArray();
            Member[] down = Enumerable.Range(0, rows.members.GetLength(0)).Select(r => rows.members[r, rows.members.GetLength(1) - 1]).ToArray();
            // Time runs across when any innermost column member belongs to a dimension whose role
            // is TIME; otherwise the rows are taken as the time members.
            bool timeAcross = across.Any(m => m != null && m.dimensionDTO != null && m.dimensionDTO.role == "TIME");
            Member[] times = timeAcross ? across : down, names = timeAcross ? down : across;
            // One series per name member with one value per time member; data.value is indexed by
            // row then column, hence the swap when time runs down. A table of 3 rows by 4 time
            // columns gives 3 series of 4 values, and null or non-numeric cells become NaN.
            double[][] series = names.Select((n, i) => times.Select((t, j) =>
            {
                double v;
                object o = timeAcross ? data.value[i, j] : data.value[j, i];
                return o != null && double.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : double.NaN;
            }).ToArray()).ToArray();
            // Sends the table's model id, the time member ids, the series and the period count;
            // the reply is read as one period code per forecast period and one value array per
            // series.
            Model.FMExcelService.runForecastResponse r = server.getFMExcelService().runForecast(new Model.FMExcelService.runForecastRequest
            {
                vcubeId = table.getQuery().cube.Id, timeMemberIds = times.Select(t => t.Id).ToArray(), series = series, periods = periods
            });
            // Writes one tab-separated line per series and returned period: member code, period
            // code and value in the invariant culture; 3 series over 6 periods give 18 lines, and
            // a null name member gives an empty code.
            System.Text.StringBuilder output = new System.Text.StringBuilder();
            for (int i = 0; i < names.Length; i++)
                for (int k = 0; k < r.periodCodes.Length; k++)
                    output.Append(names[i] == null ? "" : names[i].Code).Append('\t').Append(r.periodCodes[k]).Append('\t')
                          .Append(r.values[i][k].ToString(CultureInfo.InvariantCulture)).AppendLine();
            // For a workbook named "Plan.xlsx" the suggested name is "Plan_forecast".
            documentManager.setFileName(System.IO.Path.GetFileNameWithoutExtension(workbookName) + "_forecast");
            documentManager.showDialog();
            // Cancelling the document manager returns false and nothing is written.
            if (documentManager.closeReason() != DialogResult.OK)
                return false;
            // The output is written to a temporary .txt file named after the chosen name, handed
            // to saveDocument with the manager's content type, folder and description, and deleted
            // afterwards.
            string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), documentManager.getFileName() + ".txt");
            System.IO.File.WriteAllText(file, output.ToString());
            string url;
            documentManager.saveDocument(file, documentManager.getFileName(), documentManager.contentType(), documentManager.folderPath(),
                documentManager.description(), true, file, out url);
            System.IO.File.Delete(file);
            return true;
        }

        /// <summary>Each element without children is a prompt: its name attribute (or tag) and value attribute (or text).</summary>
        private void readPrompts(string xml)
        {
            // No XML means no prompts, which makes the constructor report that the dialog need not
            // be shown.
            if (string.IsNullOrEmpty(xml))
                return;
            try
            {
                XElement root = XElement.Parse(xml);
                foreach (XElement e in root.DescendantsAndSelf().Where(x => !x.HasElements))
                {
                    string name = (string)e.Attribute("name") ?? e.Name.LocalName;
                    string value = (string)e.Attribute("value") ?? e.Value;
                    promptValues[name] = value;
                }
            }
            catch (System.Xml.XmlException ex)
            {
                Global.DebugMessage("Forecast prompts are not valid XML: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// The operational risk wizard: it shows the table's model and dimensions. The analysis itself runs on
    /// the analytics server, which this installation does not have.
    /// </summary>
    public class OpRiskWizard : Form
    {
        /// <summary>
        /// One caption per hierarchy of the table's model.
        /// </summary>
        public ListBox dimensions;

        /// <summary>
        /// Fills the model code and its dimension captions; showDialog is true only when the table
        /// has a query with a model.
        /// </summary>
        public OpRiskWizard(Table table, ServerProviderInterface server, object applicationController, out bool showDialog)
        {
            Text = "Operational risk";
            ClientSize = new Size(360, 300);
            // No callback is handed in for OK.
            DialogLayout.AddOkCancel(this, null);
            FlowLayoutPanel body = DialogLayout.AddBody(this);
            Query query = table != null ? table.getQuery() : null;
            Cube cube = query != null ? query.cube : null;
            body.Controls.Add(new Label { Text = "Model: " + (cube != null ? cube.Code : ""), AutoSize = true });
            dimensions = DialogLayout.AddField(body, "Dimensions", new ListBox { Width = 320, Height = 180 });
            if (cube != null && cube.hierarchies != null)
                foreach (Hierarchy h in cube.hierarchies)
                    dimensions.Items.Add(MemberText.caption(h, Hierarchy.DimensionDisplayMode.All));
            showDialog = cube != null;
        }
    }
}
