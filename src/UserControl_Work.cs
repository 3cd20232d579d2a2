/*
 * Shows the progress of a migration run on a background thread. Do raises OnCanClose(false) and
 * starts the worker, whose DoWork wires five progress events of a Work.Process, runs it
 * synchronously and unwires them. Each event handler marshals itself onto the UI thread with
 * Invoke, reveals its widgets on first use and updates text or bar values. When the worker
 * finishes, any exception is shown as an error, the done label appears only if the run reported
 * success, and OnCanClose(true) follows.
 */
using System;
using System.Windows.Forms;

namespace GalreVo
{
    public partial class UserControl_Work : UserControl_Base
    {
        #region Constructor

        public UserControl_Work()
        {
            InitializeComponent();
            progressBarDatabases.Value = 0;
            progressBarTables.Value = 0;
            progressBarData.Value = 0;
            ControlName = "Migrate";
            ControlDescription = "Please wait until wizard will complete the migration";
            // All progress widgets start hidden and are revealed by the first event that feeds
            // them, so a stage that never reports stays invisible; labelMainInfo is the one widget
            // left visible.
            labelSourceName.Visible = false;
            labelDatabaseName.Visible = false;
            labelDataProgress.Visible = false;
            labelErrors.Visible = false;
            labelDone.Visible = false;
            labelTable.Visible = false;
            labelTableName.Visible = false;
            labelPercentage.Visible = false;
            textBoxErrors.Visible = false;
            progressBarDatabases.Visible = false;
            progressBarTables.Visible = false;
            progressBarData.Visible = false;
        }

        #endregion

        #region Events

        /// <summary>
        /// Subscribers get false when a run starts and true when it ends.
        /// </summary>
        public delegate void CanClose(bool bCanClose); // делегат для свойства
        /// <summary>
        /// (делегат свойства). После завершения должно стать <true>
        /// </summary>
        public event CanClose OnCanClose;

        #endregion

        #region Public

        public override void Do()
        {
            if (OnCanClose != null)
            {
                OnCanClose(false);
            }
            // BackgroundWorker throws InvalidOperationException if a run is still busy, so Do must
            // not be called again before completion.
            backgroundWorker1.RunWorkerAsync();
        }

        #endregion

        #region Private

        /// <summary>
        /// Written on the worker thread by DoWork and read on completion.
        /// </summary>
        bool _bMigrationResult;

        private void backgroundWorker1_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            Work.Process migration = new Work.Process();
            migration.OnDatabaseInfo += new Work.Process.DatabaseInfo(Process_OnDatabaseInfo);
            migration.OnDataInfo += new Work.Process.DataInfo(Process_OnDataInfo);
            migration.OnError += new Work.Process.Error(Process_OnError);
            migration.OnMainInfo += new Work.Process.MainInfo(Process_OnMainInfo);
            migration.OnTableInfo += new Work.Process.TableInfo(Process_OnTableInfo);
            // Blocks the worker thread until the whole migration returns. If it throws, the
            // unsubscribe lines below are skipped and the exception reaches RunWorkerCompleted as
            // e.Error.
            _bMigrationResult = migration.Do();
            migration.OnDatabaseInfo -= new Work.Process.DatabaseInfo(Process_OnDatabaseInfo);
            migration.OnDataInfo -= new Work.Process.DataInfo(Process_OnDataInfo);
            migration.OnError -= new Work.Process.Error(Process_OnError);
            migration.OnMainInfo -= new Work.Process.MainInfo(Process_OnMainInfo);
            migration.OnTableInfo -= new Work.Process.TableInfo(Process_OnTableInfo);
            migration = null;
        }

        private void Process_OnTableInfo(string tableName, int progressValue)
        {
            // Invoke is synchronous, so the worker waits until the UI thread has applied each
            // update before the migration continues.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string, int>(Process_OnTableInfo), tableName, progressValue);
                return;
            }

            if (!labelTable.Visible)
            {
                labelTable.Visible = true;
            }

            // Each value is assigned only when it differs from the one already shown.
            if (!labelTableName.Text.Equals(tableName))
            {
                labelTableName.Text = tableName;
            }

            if (!labelTableName.Visible)
            {
                labelTableName.Visible = true;
            }

            if (!progressBarTables.Visible)
            {
                progressBarTables.Visible = true;
            }

            // ProgressBar.Value throws ArgumentOutOfRangeException outside Minimum..Maximum, which
            // the designer leaves at 0..100, so progressValue must stay in that range.
            if (progressBarTables.Value != progressValue)
            {
                progressBarTables.Value = progressValue;
            }
        }

        private void Process_OnMainInfo(string info)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(Process_OnMainInfo), info);
                return;
            }
            labelMainInfo.Text = info;
            labelMainInfo.Visible = true;
        }

        private void Process_OnError(string error)
        {
            // Blank messages are dropped before any thread switch, so they never reach the UI
            // thread.
            if (string.IsNullOrWhiteSpace(error))
            {
                return;
            }

            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(Process_OnError), error);
                return;
            }

            labelErrors.Visible = true;
            textBoxErrors.Visible = true;
            // Appends one message per line, keeping every earlier error in the box.
            textBoxErrors.AppendText(error + Environment.NewLine);
        }

        private void Process_OnDataInfo(int progressValue)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<int>(Process_OnDataInfo), progressValue);
                return;
            }

            // For example, 42 becomes "42", shown just left of the "%" label.
            string newText = string.Format("{0}", progressValue);

            if (!labelDataProgress.Text.Equals(newText))
            {
                labelDataProgress.Text = newText;
            }

            if (!labelDataProgress.Visible)
            {
                labelDataProgress.Visible = true;
            }

            if (!labelPercentage.Visible)
            {
                labelPercentage.Visible = true;
            }

            if (!progressBarData.Visible)
            {
                progressBarData.Visible = true;
            }

            // Same 0..100 range applies as for the table bar.
            if (progressBarData.Value != progressValue)
            {
                progressBarData.Value = progressValue;
            }
        }

        /// <summary>
        /// Reports the current source and target database and the overall database progress.
        /// </summary>
        private void Process_OnDatabaseInfo(string sourceName, string databaseName, int progressValue)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string, string, int>(Process_OnDatabaseInfo), sourceName, databaseName, progressValue);
                return;
            }
            if (!labelSourceName.Text.Equals(sourceName))
            {
                labelSourceName.Text = sourceName;
            }

            if (!labelSourceName.Visible)
            {
                labelSourceName.Visible = true;
            }

            if (!labelDatabaseName.Text.Equals(databaseName))
            {
                labelDatabaseName.Text = databaseName;
            }

            if (!labelDatabaseName.Visible)
            {
                labelDatabaseName.Visible = true;
            }

            if (!progressBarDatabases.Visible)
            {
                progressBarDatabases.Visible = true;
            }

            // Same 0..100 range applies as for the other bars.
            if (progressBarDatabases.Value != progressValue)
            {
                progressBarDatabases.Value = progressValue;
            }
        }

        /// <summary>
        /// OnCanClose(true) is raised whether or not the migration succeeded; only the done label
        /// depends on the result. An exception thrown by the migration is shown with its errors.
        /// </summary>
        private void backgroundWorker1_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // This handler runs on the UI thread, so the direct call to Process_OnError takes its
            // non-Invoke path.
            if (e.Error != null)
            {
                Process_OnError(e.Error.Message);
            }

            if (_bMigrationResult)
            {
                labelDone.Visible = true;
            }

            if (OnCanClose != null)
            {
                OnCanClose(true);
            }
        }

        /// <summary>
        /// Stretches the width-tracking controls to the client width minus equal margins on both
        /// sides, taken from each control's left position.
        /// </summary>
        private void UserControl_Work_SizeChanged(object sender, EventArgs e)
        {
            // For example, a client width of 539 with X = 29 gives 539 - 58 = 481 pixels.
            labelMainInfo.Size = new System.Drawing.Size(ClientRectangle.Width - 2 * labelMainInfo.Location.X, labelMainInfo.Height);
            progressBarDatabases.Size = new System.Drawing.Size(ClientRectangle.Width - 2 * progressBarDatabases.Location.X, progressBarDatabases.Height);
            progressBarTables.Size = new System.Drawing.Size(ClientRectangle.Width - 2 * progressBarTables.Location.X, progressBarTables.Height);
            progressBarData.Size = new System.Drawing.Size(ClientRectangle.Width - 2 * progressBarData.Location.X, progressBarData.Height);
            labelErrors.Size = new System.Drawing.Size(ClientRectangle.Width - 2 * labelErrors.Location.X, labelErrors.Height);
            labelDone.Size = new System.Drawing.Size(ClientRectangle.Width - 2 * labelDone.Location.X, labelDone.Height);
            // The error box also fills the remaining height: with the designer size of 347 and Y =
            // 202 it becomes 145 pixels tall.
            textBoxErrors.Size = new System.Drawing.Size(ClientRectangle.Width - 2 * textBoxErrors.Location.X, ClientRectangle.Height - textBoxErrors.Location.Y);
        }

        #endregion
    }
}
