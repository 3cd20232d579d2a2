namespace GalreVo
{
    partial class UserControl_Work
    {
        /// <summary> 
        /// Обязательная переменная конструктора.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Освободить все используемые ресурсы.
        /// </summary>
        /// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Код, автоматически созданный конструктором компонентов

        /// <summary> 
        /// Требуемый метод для поддержки конструктора — не изменяйте 
        /// содержимое этого метода с помощью редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            this.progressBarDatabases = new System.Windows.Forms.ProgressBar();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.labelMainInfo = new System.Windows.Forms.Label();
            this.labelDatabaseName = new System.Windows.Forms.Label();
            this.labelTableName = new System.Windows.Forms.Label();
            this.progressBarTables = new System.Windows.Forms.ProgressBar();
            this.labelDataProgress = new System.Windows.Forms.Label();
            this.progressBarData = new System.Windows.Forms.ProgressBar();
            this.labelErrors = new System.Windows.Forms.Label();
            this.labelDone = new System.Windows.Forms.Label();
            this.textBoxErrors = new System.Windows.Forms.TextBox();
            this.labelTable = new System.Windows.Forms.Label();
            this.labelSourceName = new System.Windows.Forms.Label();
            this.labelPercentage = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // progressBarDatabases
            // 
            this.progressBarDatabases.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBarDatabases.Location = new System.Drawing.Point(29, 86);
            this.progressBarDatabases.Margin = new System.Windows.Forms.Padding(4);
            this.progressBarDatabases.Name = "progressBarDatabases";
            this.progressBarDatabases.Size = new System.Drawing.Size(497, 2);
            this.progressBarDatabases.Step = 1;
            this.progressBarDatabases.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBarDatabases.TabIndex = 0;
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            // 
            // labelMainInfo
            // 
            this.labelMainInfo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelMainInfo.ForeColor = System.Drawing.Color.Maroon;
            this.labelMainInfo.Location = new System.Drawing.Point(29, 20);
            this.labelMainInfo.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelMainInfo.Name = "labelMainInfo";
            this.labelMainInfo.Size = new System.Drawing.Size(497, 22);
            this.labelMainInfo.TabIndex = 1;
            this.labelMainInfo.Text = "Create Sql Server databases, please wait...";
            this.labelMainInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelDatabaseName
            // 
            this.labelDatabaseName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelDatabaseName.Location = new System.Drawing.Point(315, 60);
            this.labelDatabaseName.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelDatabaseName.Name = "labelDatabaseName";
            this.labelDatabaseName.Size = new System.Drawing.Size(211, 22);
            this.labelDatabaseName.TabIndex = 2;
            this.labelDatabaseName.Text = "card.mdb";
            this.labelDatabaseName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelTableName
            // 
            this.labelTableName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelTableName.Location = new System.Drawing.Point(90, 92);
            this.labelTableName.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelTableName.Name = "labelTableName";
            this.labelTableName.Size = new System.Drawing.Size(436, 22);
            this.labelTableName.TabIndex = 4;
            this.labelTableName.Text = "CARD_DATA";
            this.labelTableName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // progressBarTables
            // 
            this.progressBarTables.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBarTables.Location = new System.Drawing.Point(29, 121);
            this.progressBarTables.Margin = new System.Windows.Forms.Padding(4);
            this.progressBarTables.Name = "progressBarTables";
            this.progressBarTables.Size = new System.Drawing.Size(497, 2);
            this.progressBarTables.Step = 1;
            this.progressBarTables.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBarTables.TabIndex = 3;
            // 
            // labelDataProgress
            // 
            this.labelDataProgress.Location = new System.Drawing.Point(29, 132);
            this.labelDataProgress.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelDataProgress.Name = "labelDataProgress";
            this.labelDataProgress.Size = new System.Drawing.Size(32, 22);
            this.labelDataProgress.TabIndex = 6;
            this.labelDataProgress.Text = "100";
            this.labelDataProgress.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // progressBarData
            // 
            this.progressBarData.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBarData.Location = new System.Drawing.Point(29, 159);
            this.progressBarData.Margin = new System.Windows.Forms.Padding(4);
            this.progressBarData.Name = "progressBarData";
            this.progressBarData.Size = new System.Drawing.Size(497, 2);
            this.progressBarData.Step = 1;
            this.progressBarData.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBarData.TabIndex = 5;
            // 
            // labelErrors
            // 
            this.labelErrors.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelErrors.Location = new System.Drawing.Point(29, 174);
            this.labelErrors.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelErrors.Name = "labelErrors";
            this.labelErrors.Size = new System.Drawing.Size(497, 22);
            this.labelErrors.TabIndex = 7;
            this.labelErrors.Text = "Errors:";
            this.labelErrors.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelDone
            // 
            this.labelDone.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelDone.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelDone.ForeColor = System.Drawing.Color.DarkGreen;
            this.labelDone.Location = new System.Drawing.Point(29, 198);
            this.labelDone.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelDone.Name = "labelDone";
            this.labelDone.Size = new System.Drawing.Size(497, 38);
            this.labelDone.TabIndex = 8;
            this.labelDone.Text = "The migration has completed successfully !";
            this.labelDone.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelDone.Visible = false;
            // 
            // textBoxErrors
            // 
            this.textBoxErrors.Location = new System.Drawing.Point(29, 202);
            this.textBoxErrors.Margin = new System.Windows.Forms.Padding(4);
            this.textBoxErrors.Multiline = true;
            this.textBoxErrors.Name = "textBoxErrors";
            this.textBoxErrors.ReadOnly = true;
            this.textBoxErrors.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBoxErrors.Size = new System.Drawing.Size(233, 101);
            this.textBoxErrors.TabIndex = 9;
            this.textBoxErrors.TabStop = false;
            // 
            // labelTable
            // 
            this.labelTable.Location = new System.Drawing.Point(29, 92);
            this.labelTable.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelTable.Name = "labelTable";
            this.labelTable.Size = new System.Drawing.Size(59, 22);
            this.labelTable.TabIndex = 10;
            this.labelTable.Text = "TABLE:";
            this.labelTable.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelSourceName
            // 
            this.labelSourceName.Location = new System.Drawing.Point(29, 60);
            this.labelSourceName.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelSourceName.Name = "labelSourceName";
            this.labelSourceName.Size = new System.Drawing.Size(278, 22);
            this.labelSourceName.TabIndex = 11;
            this.labelSourceName.Text = "Solnovan Access database";
            this.labelSourceName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelPercentage
            // 
            this.labelPercentage.Location = new System.Drawing.Point(64, 132);
            this.labelPercentage.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelPercentage.Name = "labelPercentage";
            this.labelPercentage.Size = new System.Drawing.Size(32, 22);
            this.labelPercentage.TabIndex = 12;
            this.labelPercentage.Text = "%";
            this.labelPercentage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // UserControl_Work
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelPercentage);
            this.Controls.Add(this.labelSourceName);
            this.Controls.Add(this.labelTable);
            this.Controls.Add(this.textBoxErrors);
            this.Controls.Add(this.labelDone);
            this.Controls.Add(this.labelErrors);
            this.Controls.Add(this.labelDataProgress);
            this.Controls.Add(this.progressBarData);
            this.Controls.Add(this.labelTableName);
            this.Controls.Add(this.progressBarTables);
            this.Controls.Add(this.labelDatabaseName);
            this.Controls.Add(this.labelMainInfo);
            this.Controls.Add(this.progressBarDatabases);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "UserControl_Work";
            this.Size = new System.Drawing.Size(539, 347);
            this.SizeChanged += new System.EventHandler(this.UserControl_Work_SizeChanged);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ProgressBar progressBarDatabases;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.Label labelMainInfo;
        private System.Windows.Forms.Label labelDatabaseName;
        private System.Windows.Forms.Label labelTableName;
        private System.Windows.Forms.ProgressBar progressBarTables;
        private System.Windows.Forms.Label labelDataProgress;
        private System.Windows.Forms.ProgressBar progressBarData;
        private System.Windows.Forms.Label labelErrors;
        private System.Windows.Forms.Label labelDone;
        private System.Windows.Forms.TextBox textBoxErrors;
        private System.Windows.Forms.Label labelTable;
        private System.Windows.Forms.Label labelSourceName;
        private System.Windows.Forms.Label labelPercentage;
    }
}
