/*
 * Builds a read-only summary of what will be migrated, so the user can confirm it before starting.
 * LoadData asks GlobalData for the databases to migrate and adds one list group per database. A
 * daily database gets a single row with its table name and date range, and any other database gets
 * one row per table marked for migration. The size handler keeps the list filling the control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GalreVo.Migration;
using GalreVo.Tools;

namespace GalreVo
{
    public partial class UserControl_Finish : UserControl_Base
    {
        #region Constructor

        public UserControl_Finish()
        {
            InitializeComponent();

            ControlName = "Confirmation";
            ControlDescription = "Please check your options and click button 'Finish' to start migration";
            
        }
        #endregion

        #region Public params

        public bool SystemUpdate
        {
            get; set;
        }

        #endregion

        #region Private methods

        private void UserControl_Finish_SizeChanged(object sender, EventArgs e)
        {
            listView1.Size = new System.Drawing.Size(
                ClientRectangle.Width - 2 * listView1.Location.X,
                ClientRectangle.Height - listView1.Location.Y);

            // Column 0 keeps its width; the rest, less 30 pixels, is split one third to two thirds
            // with integer division, so 100 pixels gives 33 and 66.
            int colW = listView1.ClientRectangle.Width - listView1.Columns[0].Width - 30;

            listView1.Columns[1].Width = colW/3;
            listView1.Columns[2].Width = colW/3*2;
        }
        #endregion

        #region Public methods

        public void LoadData()
        {
            listView1.Groups.Clear();
            listView1.Items.Clear();

            List<AccessDatabase> databases = GlobalData.GetMigrationAccessDatabases();

            // With no databases the list is left empty and the method returns before BeginUpdate,
            // so no EndUpdate is needed.
            if (databases == null || databases.Count < 1) return;

            listView1.BeginUpdate();

            foreach (AccessDatabase database in databases)
            {
                ListViewGroup listViewGroup = new ListViewGroup(database.Name);

                listView1.Groups.Add(listViewGroup);
                
                var accessDailyDatabse = (database as AccessDailyDatabase);

                if (accessDailyDatabse != null)
                {
                    // The item text is left empty so column 0 is blank; the two subitems fill
                    // columns 1 and 2.
                    ListViewItem item = new ListViewItem();
                    
                    item.SubItems.Add(accessDailyDatabse.AccessTableName);
                    item.SubItems.Add(string.Format("From {0} to {1}",
                                                    accessDailyDatabse.DtFrom.ToShortDateString(),
                                                    accessDailyDatabse.DtTo.ToShortDateString()));

                    item.Group = listViewGroup;

                    // Setting Group adds the item to the group; it must be added to the list too,
                    // because group membership alone does not display it.
                    listView1.Items.Add(item);
                }
                else
                {
                    AddTableNames(listViewGroup, database);
                }
            }

            listView1.EndUpdate();
           
        }

        #endregion

        #region Private methods

        private void AddTableNames(ListViewGroup group, AccessDatabase database)
        {
            foreach (AccessTable table in database.Tables)
            {
                // Tables with IsMigrating false are left out, so a database with none marked gets
                // an empty group.
                if(!table.IsMigrating) continue;

                ListViewItem item = new ListViewItem();

                item.SubItems.Add(table.TableName);
                item.SubItems.Add(string.Format("Table ID: {0}", table.TableID));

                item.Group = group;

                listView1.Items.Add(item);
            }
        }

        #endregion
        

    }
}
