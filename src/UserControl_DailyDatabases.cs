/*
 * Hosts three daily-database settings panels and shows one panel for each daily database in a
 * supplied list, hiding the rest. The constructor registers the panels in a fixed order, and
 * SetAccessDatabases fills them in that order, giving each panel its database.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GalreVo.Migration;
using GalreVo.Tools;

namespace GalreVo
{
    public partial class UserControl_DailyDatabases : UserControl_Base
    {
        #region Public methods

        public UserControl_DailyDatabases()
        {
            InitializeComponent();

            ControlName = "Daily database settings";
            ControlDescription = "Please select daily database dates for the migration";

            // The order of these adds decides which panel receives the first, second and third
            // daily database.
            _controls.Add(userControl_DailyDatabaseSettings1);
            _controls.Add(userControl_DailyDatabaseSettings2);
            _controls.Add(userControl_DailyDatabaseSettings3);
        }

        public void SetAccessDatabases(List<AccessDatabase> databases)
        {
            foreach (var c in _controls)
            {
                c.Visible = false;
            }

            int index = 0;

            foreach (var d in databases)
            {
                // Databases that are not daily are skipped without using a panel; with five
                // databases of which two are daily, the first two panels show and the third stays
                // hidden.
                if (!(d is AccessDailyDatabase)) continue;

                var accessDailyDatabase = (AccessDailyDatabase) d;

                var c = _controls[index++];

                c.AccessDatabase = accessDailyDatabase;

                c.Visible = true;

                // Stops once every panel is used, so daily databases beyond the third are not
                // shown.
                if (index >= _controls.Count) return;
            }
        }

        #endregion

        #region Private methods

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Private variables

        private readonly List<UserControl_DailyDatabaseSettings> _controls = new List<UserControl_DailyDatabaseSettings>();

        #endregion

    }
}
