/*
 * Shows the tables of one Access database as a checklist and writes each check state back to that
 * table's IsMigrating flag, with buttons to include or exclude all tables. A shared flag,
 * _bSystemChange, is raised whenever the code itself changes checks, so that the ItemChecked
 * handler and the button-state check ignore those changes. The AccessDatabase setter fills the
 * list, IncludeAll changes it in bulk, and CheckButtonAll keeps both buttons matched to what is
 * checked.
 */
using System;
using System.Windows.Forms;
using GalreVo.Migration;

namespace GalreVo
{
    public partial class UserControl_Database : UserControl_Base
    {

        private string _error = string.Empty;
        /// <summary>
        /// True while checks are changed by code rather than by the user; it is also held between
        /// VisibleBefore and VisibleAfter.
        /// </summary>
        private bool _bSystemChange = false;
        private AccessDatabase _accessDatabase;

        public UserControl_Database()
        {
            _bSystemChange = true;

            InitializeComponent();

            this.ControlDescription = "Please select database tables for the migration";

            foreach (ListViewItem item in listViewTables.Items)
            {
                item.Checked = true;
            }

            _bSystemChange = false;
        }

        public override void VisibleBefore()
        {
            _bSystemChange = true;
        }

        public override void VisibleAfter()
        {
            _bSystemChange = false;
        }

        public AccessDatabase AccessDatabase
        {
            get { return _accessDatabase; }
            set
            {
                // The list is cleared even when the value is null, which leaves an empty list and
                // an unchanged name.
                listViewTables.Items.Clear();

                _accessDatabase = value;

                if (_accessDatabase == null) return;

                ControlName = "Database: " + _accessDatabase.Name;

                // Detaching here and reattaching at the end leaves exactly one subscription,
                // however many times the database is set.
                listViewTables.ItemChecked -= listViewTables_ItemChecked;

                _bSystemChange = true;

                foreach (AccessTable accessTable in _accessDatabase.Tables)
                {
                    ListViewItem item = new ListViewItem(accessTable.TableID);
                    item.SubItems.Add(accessTable.TableName);
                    item.Checked = accessTable.IsMigrating;
                    item.Tag = accessTable;

                    listViewTables.Items.Add(item);
                }

                // Cleared before CheckButtonAll, which does nothing while the flag is set.
                _bSystemChange = false;
                CheckButtonAll();

                listViewTables.ItemChecked += new ItemCheckedEventHandler(listViewTables_ItemChecked);
            }
        }

        private void listViewTables_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            if (_bSystemChange) return;

            AccessTable accessTable = e.Item.Tag as AccessTable;

            if (accessTable == null) return;

            // Only a real difference updates the table and the buttons.
            if (accessTable.IsMigrating != e.Item.Checked)
            {
                accessTable.IsMigrating = e.Item.Checked;

                CheckButtonAll();
            }
        }

        private void CheckButtonAll()
        {
            if (_bSystemChange) return;

            bool bChecked = false;
            bool bUnchecked = false;

            // The loop stops once both a checked and an unchecked item are seen; with an empty
            // list both stay false and both buttons end disabled.
            foreach (ListViewItem item in listViewTables.Items)
            {
                if (item.Checked) bChecked = true;
                else bUnchecked = true;

                if (bUnchecked & bChecked) break;
            }

            // Exclude all is enabled when anything is checked and include all when anything is
            // unchecked, so with two of three items checked both buttons are enabled.
            if ((buttonExcludeAll.Enabled & !bChecked) || (!buttonExcludeAll.Enabled & bChecked))
            {
                buttonExcludeAll.Enabled = bChecked;
            }

            if ((buttonIncludeAll.Enabled & !bUnchecked) || (!buttonIncludeAll.Enabled & bUnchecked))
            {
                buttonIncludeAll.Enabled = bUnchecked;
            }
        }

        private void UserControl_Database_SizeChanged(object sender, EventArgs e)
        {
            listViewTables.Size = new System.Drawing.Size(
                ClientRectangle.Width - 2 * listViewTables.Location.X,
                ClientRectangle.Height - listViewTables.Location.Y);

            // Both columns share the list width less 30 pixels; a width of 430 gives two columns
            // of 200.
            int colW = (listViewTables.ClientRectangle.Width - 30)/2;

            if (listViewTables.Columns.Count > 1)
            {
                listViewTables.Columns[0].Width = colW;
                listViewTables.Columns[1].Width = colW;
            }
        }

        private void buttonExcludeAll_Click(object sender, EventArgs e)
        {
            IncludeAll(false);
        }

        private void buttonIncludeAll_Click(object sender, EventArgs e)
        {
            IncludeAll(true);
        }

        private void IncludeAll(bool bIncludeAll)
        {
            // Raised so that the ItemChecked events fired by the loop are ignored, because the
            // tables are updated here directly.
            _bSystemChange = true;

            listViewTables.BeginUpdate();

            foreach (ListViewItem item in listViewTables.Items)
            {
                item.Checked = bIncludeAll;

                AccessTable accessTable = item.Tag as AccessTable;

                if (accessTable != null)
                {
                    accessTable.IsMigrating = bIncludeAll;
                }
            }

            listViewTables.EndUpdate();

            buttonExcludeAll.Enabled = bIncludeAll;
            buttonIncludeAll.Enabled = !bIncludeAll;

            _bSystemChange = false;
        }
    }
}
