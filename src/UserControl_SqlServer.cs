/*
 * Collects a Sql Server name, login and password, stores them in GlobalData and checks them by
 * opening a connection. The fields start from GlobalData's values. CheckButtons enables the test
 * button only when the name and login are filled, and TestConnection uses that same button state
 * as its input check.
 */
using System;
using System.Data.SqlClient;
using System.Windows.Forms;
using GalreVo.Tools;

namespace GalreVo
{
    public partial class UserControl_SqlServer : UserControl_Base
    {
        #region Public methods

        public UserControl_SqlServer()
        {
            InitializeComponent();

            ControlName = "Microsoft Sql Server";
            ControlDescription = "Please provide Microsoft Sql Server connection settings";

            textBoxSqlServerName.Text = GlobalData.SqlServer_Name;
            textBoxLogin.Text = GlobalData.SqlServer_Main_Login;
            textBoxPassword.Text = GlobalData.SqlServer_Main_Password;

            CheckButtons();
        }

        public void ActivateFocus()
        {
            textBoxSqlServerName.Focus();
        }

        public bool TestConnection(bool bSuccessMessage)
        {
            CheckButtons();

            // Relies on CheckButtons just above: a disabled button means the server name or the
            // login is blank.
            if (!buttonTestConnection.Enabled)
            {
                MessageBox.Show(this, "Please provide Sql Server login credentials!", "Connect to Sql Server", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // The values are stored before the attempt, so they stay in GlobalData even if the
            // connection fails.
            GlobalData.SqlServer_Name = textBoxSqlServerName.Text.Trim();
            GlobalData.SqlServer_Main_Login = textBoxLogin.Text.Trim();
            GlobalData.SqlServer_Main_Password = textBoxPassword.Text.Trim();

            string error = string.Empty;

            Cursor = Cursors.WaitCursor;

            // The connection is opened and closed only to prove that it works; any failure is
            // reduced to its message.
            using (SqlConnection connection = new SqlConnection(GlobalData.SqlServer_ConnectionString_Master))
            {
                try
                {
                    connection.Open();
                    connection.Close();
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
            }

            // The cursor is restored after the using block on both success and failure, because
            // exceptions are caught inside it.
            Cursor = Cursors.Default;

            if (!string.IsNullOrWhiteSpace(error))
            {
                MessageBox.Show(this, error, "Connect to Sql Server", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }

            // Callers can pass false to get a silent check that only returns true or false.
            if (bSuccessMessage)
            {
                MessageBox.Show(this, "Connection is successful!", "Connect to Sql Server", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            return true;
        }

        #endregion

        #region Private methods

        private void CheckButtons()
        {
            // The password is not part of the check, so a blank password still enables the button.
            bool bEnabled =  !string.IsNullOrWhiteSpace(textBoxSqlServerName.Text);
            bEnabled = bEnabled && !string.IsNullOrWhiteSpace(textBoxLogin.Text);

            if ((buttonTestConnection.Enabled & !bEnabled) ||
                (!buttonTestConnection.Enabled & bEnabled))
            {
                buttonTestConnection.Enabled = bEnabled;
            }
        }

        private void textBoxSqlServerName_TextChanged(object sender, EventArgs e)
        {
            CheckButtons();
        }

        private void textBoxLogin_TextChanged(object sender, EventArgs e)
        {
            CheckButtons();
        }

        private void buttonTestConnection_Click(object sender, EventArgs e)
        {
            TestConnection(true);
        }

        #endregion

    }
}
