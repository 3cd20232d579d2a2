/*
 * Builds the wizard's page sequence when the form loads, then steps through it with the Back and
 * Next buttons. Two parallel lists hold each step's page and the Access database it shows. The one
 * database page is therefore listed once per selected database, and its database is assigned each
 * time it is shown. ShowStep hides the current page and shows the new one, fills the header from
 * the page and calls the page's hooks in a fixed order. The work page comes last; it disables Back
 * and Next and drives the Cancel button through its OnCanClose event.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GalreVo.Migration;
using GalreVo.Tools;

namespace GalreVo
{
    /// <summary>
    /// The wizard: one step per page, the table page once for each Access database.
    /// </summary>
    public partial class Form_Main : Form
    {
        #region Constructor

        public Form_Main()
        {
            InitializeComponent();

            // The work page raises this event to say whether the wizard may now be closed, and the
            // handler below switches the Cancel button to match.
            userControl_Work.OnCanClose += new UserControl_Work.CanClose(UserControl_Work_OnCanClose);
        }

        #endregion

        #region Private methods

        private void Form_Main_Load(object sender, EventArgs e)
        {
            string error = string.Empty;

            // If initialisation fails without a message, a fixed text is shown instead. The form
            // then closes before any step is added, so ShowStep never runs on empty lists.
            if (!GlobalData.AccessDatabases.Initialise(out error))
            {
                if (string.IsNullOrWhiteSpace(error))
                    error = "No Solnovan access databases found!";

                MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            AddStep(userControl_SqlServer, null);

            List<AccessDatabase> databases = GlobalData.GetSelectedAccessDatabases(true, false);

            // A null list adds no database steps, and the daily page below is likewise added only
            // when its list is not null.
            if (databases != null)
            {
                foreach (AccessDatabase database in databases)
                    AddStep(userControl_Database, database);
            }

            List<AccessDatabase> dailyDatabases = GlobalData.GetSelectedAccessDatabases(false, true);

            if (dailyDatabases != null)
            {
                userControl_DailyDatabases.SetAccessDatabases(dailyDatabases);
                AddStep(userControl_DailyDatabases, null);
            }

            // Finish and work must stay the last two steps, in this order: the work page is the
            // one that disables Back and Next, and Next on the Finish page leads to it.
            AddStep(userControl_Finish, null);
            AddStep(userControl_Work, null);

            ShowStep(0);
        }

        /// <summary>
        /// Keeps _pages and _databases the same length so one index reads both; steps without a
        /// database store null.
        /// </summary>
        private void AddStep(UserControl_Base page, AccessDatabase database)
        {
            _pages.Add(page);
            _databases.Add(database);
        }

        private void ShowStep(int step)
        {
            UserControl_Base page = _pages[step];

            // Only database steps hold a database. It is assigned before VisibleBefore so that the
            // shared database page works on the one for this step.
            if (_databases[step] != null)
                userControl_Database.AccessDatabase = _databases[step];

            // The Finish page reloads on every visit, including when it is reached again after
            // Back.
            if (page == userControl_Finish)
                userControl_Finish.LoadData();

            page.VisibleBefore();

            // _step is -1 only on the first call, when no page is visible yet.
            if (_step > -1)
                _pages[_step].Visible = false;

            page.Visible = true;
            _step = step;

            // VisibleBefore runs while the previous page still shows, and VisibleAfter runs once
            // the new page is visible and _step points to it.
            page.VisibleAfter();

            labelName.Text = page.ControlName;
            labelDescription.Text = page.ControlDescription;

            // Back is off on the first step and on the work page, and Next is off only on the work
            // page, which is last. This keeps _step - 1 and _step + 1 inside the list.
            buttonBack.Enabled = (step > 0 && page != userControl_Work);
            buttonNext.Enabled = (page != userControl_Work);
            buttonNext.Text = (page == userControl_Finish) ? "Finish" : "Next >";

            if (page == userControl_SqlServer)
                userControl_SqlServer.ActivateFocus();

            page.Do();
        }

        private void buttonBack_Click(object sender, EventArgs e)
        {
            ShowStep(_step - 1);
        }

        private void buttonNext_Click(object sender, EventArgs e)
        {
            // The server settings must work before the wizard goes on.
            if (_pages[_step] == userControl_SqlServer && !userControl_SqlServer.TestConnection(false))
                return;

            ShowStep(_step + 1);
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void UserControl_Work_OnCanClose(bool bCanClose)
        {
            // Cancel follows the work page's answer. Once closing is allowed, the button reads
            // Close, and nothing here renames it back.
            buttonCancel.Enabled = bCanClose;

            if (bCanClose)
                buttonCancel.Text = "Close";
        }

        #endregion

        #region Private variables

        private readonly List<UserControl_Base> _pages = new List<UserControl_Base>();
        private readonly List<AccessDatabase> _databases = new List<AccessDatabase>();
        private int _step = -1;

        #endregion
    }
}
