using System;
using System.Windows.Forms;
using GalreVo.Migration;

namespace GalreVo
{
    /// <summary>
    /// One daily database group: its name and the From/To dates of the files to migrate.
    /// </summary>
    public partial class UserControl_DailyDatabaseSettings : UserControl
    {
        private AccessDailyDatabase _accessDatabase;

        public UserControl_DailyDatabaseSettings()
        {
            InitializeComponent();
        }

        public AccessDailyDatabase AccessDatabase
        {
            get { return _accessDatabase; }
            set
            {
                // Cleared first, so setting the pickers below does not write into the new group.
                _accessDatabase = null;

                if (value == null) return;

                labelName.Text = value.Name;
                dateTimePickerFrom.Value = value.DtFrom;
                dateTimePickerTo.Value = value.DtTo;

                _accessDatabase = value;
            }
        }

        private void dateTimePickerFrom_ValueChanged(object sender, EventArgs e)
        {
            if (_accessDatabase != null)
                _accessDatabase.DtFrom = dateTimePickerFrom.Value;
        }

        private void dateTimePickerTo_ValueChanged(object sender, EventArgs e)
        {
            if (_accessDatabase != null)
                _accessDatabase.DtTo = dateTimePickerTo.Value;
        }
    }
}
