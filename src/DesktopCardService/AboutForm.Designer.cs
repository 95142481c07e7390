namespace DesktopCardService {
    partial class AboutForm {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if(disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.bClose = new System.Windows.Forms.Button();
            this.tc = new System.Windows.Forms.TabControl();
            this.tpAbout = new System.Windows.Forms.TabPage();
            this.label2 = new System.Windows.Forms.Label();
            this.lAppName = new System.Windows.Forms.Label();
            this.tpConfig = new System.Windows.Forms.TabPage();
            this.bConfigSave = new System.Windows.Forms.Button();
            this.gbProxy = new System.Windows.Forms.GroupBox();
            this.tProxyPass = new System.Windows.Forms.TextBox();
            this.lProxyPass = new System.Windows.Forms.Label();
            this.tProxyUser = new System.Windows.Forms.TextBox();
            this.lProxyUser = new System.Windows.Forms.Label();
            this.tProxyPort = new System.Windows.Forms.TextBox();
            this.lProxyPort = new System.Windows.Forms.Label();
            this.tProxyAddr = new System.Windows.Forms.TextBox();
            this.lProxyAddr = new System.Windows.Forms.Label();
            this.cbUseProxy = new System.Windows.Forms.CheckBox();
            this.gbLogs = new System.Windows.Forms.GroupBox();
            this.lDays = new System.Windows.Forms.Label();
            this.nudDays = new System.Windows.Forms.NumericUpDown();
            this.cbDeleteLogs = new System.Windows.Forms.CheckBox();
            this.bShowLogFolder = new System.Windows.Forms.Button();
            this.tpLicence = new System.Windows.Forms.TabPage();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.lAppNameAndVersion = new System.Windows.Forms.Label();
            this.pbLogo = new System.Windows.Forms.PictureBox();
            this.tc.SuspendLayout();
            this.tpAbout.SuspendLayout();
            this.tpConfig.SuspendLayout();
            this.gbProxy.SuspendLayout();
            this.gbLogs.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudDays)).BeginInit();
            this.tpLicence.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // bClose
            // 
            this.bClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.bClose.Location = new System.Drawing.Point(361, 517);
            this.bClose.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.bClose.Name = "bClose";
            this.bClose.Size = new System.Drawing.Size(93, 27);
            this.bClose.TabIndex = 4;
            this.bClose.Text = "button1";
            this.bClose.UseVisualStyleBackColor = true;
            this.bClose.Click += new System.EventHandler(this.bClose_Click);
            // 
            // tc
            // 
            this.tc.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tc.Controls.Add(this.tpAbout);
            this.tc.Controls.Add(this.tpConfig);
            this.tc.Controls.Add(this.tpLicence);
            this.tc.Location = new System.Drawing.Point(11, 182);
            this.tc.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.tc.Name = "tc";
            this.tc.SelectedIndex = 0;
            this.tc.Size = new System.Drawing.Size(447, 332);
            this.tc.TabIndex = 3;
            this.tc.SelectedIndexChanged += new System.EventHandler(this.tc_SelectedIndexChanged);
            // 
            // tpAbout
            // 
            this.tpAbout.Controls.Add(this.label2);
            this.tpAbout.Controls.Add(this.lAppName);
            this.tpAbout.Location = new System.Drawing.Point(4, 25);
            this.tpAbout.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.tpAbout.Name = "tpAbout";
            this.tpAbout.Padding = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.tpAbout.Size = new System.Drawing.Size(439, 303);
            this.tpAbout.TabIndex = 0;
            this.tpAbout.Text = "tabPage1";
            this.tpAbout.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(13, 274);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(140, 16);
            this.label2.TabIndex = 5;
            this.label2.Text = "Copyright © 2021, Contoso";
            // 
            // lAppName
            // 
            this.lAppName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lAppName.AutoSize = true;
            this.lAppName.Location = new System.Drawing.Point(13, 244);
            this.lAppName.Name = "lAppName";
            this.lAppName.Size = new System.Drawing.Size(67, 16);
            this.lAppName.TabIndex = 4;
            this.lAppName.Text = "CAHNA v.";
            // 
            // tpConfig
            // 
            this.tpConfig.Controls.Add(this.bConfigSave);
            this.tpConfig.Controls.Add(this.gbProxy);
            this.tpConfig.Controls.Add(this.gbLogs);
            this.tpConfig.Location = new System.Drawing.Point(4, 25);
            this.tpConfig.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.tpConfig.Name = "tpConfig";
            this.tpConfig.Padding = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.tpConfig.Size = new System.Drawing.Size(439, 303);
            this.tpConfig.TabIndex = 1;
            this.tpConfig.Text = "tabPage2";
            this.tpConfig.UseVisualStyleBackColor = true;
            // 
            // bConfigSave
            // 
            this.bConfigSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.bConfigSave.Location = new System.Drawing.Point(332, 266);
            this.bConfigSave.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.bConfigSave.Name = "bConfigSave";
            this.bConfigSave.Size = new System.Drawing.Size(103, 27);
            this.bConfigSave.TabIndex = 2;
            this.bConfigSave.Text = "button1";
            this.bConfigSave.UseVisualStyleBackColor = true;
            this.bConfigSave.Click += new System.EventHandler(this.bConfigSave_Click);
            // 
            // gbProxy
            // 
            this.gbProxy.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.gbProxy.Controls.Add(this.tProxyPass);
            this.gbProxy.Controls.Add(this.lProxyPass);
            this.gbProxy.Controls.Add(this.tProxyUser);
            this.gbProxy.Controls.Add(this.lProxyUser);
            this.gbProxy.Controls.Add(this.tProxyPort);
            this.gbProxy.Controls.Add(this.lProxyPort);
            this.gbProxy.Controls.Add(this.tProxyAddr);
            this.gbProxy.Controls.Add(this.lProxyAddr);
            this.gbProxy.Controls.Add(this.cbUseProxy);
            this.gbProxy.Location = new System.Drawing.Point(4, 133);
            this.gbProxy.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.gbProxy.Name = "gbProxy";
            this.gbProxy.Padding = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.gbProxy.Size = new System.Drawing.Size(429, 127);
            this.gbProxy.TabIndex = 1;
            this.gbProxy.TabStop = false;
            this.gbProxy.Text = "groupBox1";
            // 
            // tProxyPass
            // 
            this.tProxyPass.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.tProxyPass.Location = new System.Drawing.Point(303, 86);
            this.tProxyPass.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.tProxyPass.Name = "tProxyPass";
            this.tProxyPass.Size = new System.Drawing.Size(119, 22);
            this.tProxyPass.TabIndex = 8;
            // 
            // lProxyPass
            // 
            this.lProxyPass.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lProxyPass.AutoSize = true;
            this.lProxyPass.Location = new System.Drawing.Point(252, 90);
            this.lProxyPass.Name = "lProxyPass";
            this.lProxyPass.Size = new System.Drawing.Size(44, 16);
            this.lProxyPass.TabIndex = 7;
            this.lProxyPass.Text = "label1";
            // 
            // tProxyUser
            // 
            this.tProxyUser.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tProxyUser.Location = new System.Drawing.Point(115, 86);
            this.tProxyUser.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.tProxyUser.Name = "tProxyUser";
            this.tProxyUser.Size = new System.Drawing.Size(123, 22);
            this.tProxyUser.TabIndex = 6;
            // 
            // lProxyUser
            // 
            this.lProxyUser.AutoSize = true;
            this.lProxyUser.Location = new System.Drawing.Point(27, 90);
            this.lProxyUser.Name = "lProxyUser";
            this.lProxyUser.Size = new System.Drawing.Size(44, 16);
            this.lProxyUser.TabIndex = 5;
            this.lProxyUser.Text = "label1";
            // 
            // tProxyPort
            // 
            this.tProxyPort.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.tProxyPort.Location = new System.Drawing.Point(359, 57);
            this.tProxyPort.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.tProxyPort.MaxLength = 5;
            this.tProxyPort.Name = "tProxyPort";
            this.tProxyPort.Size = new System.Drawing.Size(63, 22);
            this.tProxyPort.TabIndex = 4;
            // 
            // lProxyPort
            // 
            this.lProxyPort.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lProxyPort.AutoSize = true;
            this.lProxyPort.Location = new System.Drawing.Point(308, 59);
            this.lProxyPort.Name = "lProxyPort";
            this.lProxyPort.Size = new System.Drawing.Size(44, 16);
            this.lProxyPort.TabIndex = 3;
            this.lProxyPort.Text = "label1";
            // 
            // tProxyAddr
            // 
            this.tProxyAddr.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tProxyAddr.Location = new System.Drawing.Point(115, 57);
            this.tProxyAddr.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.tProxyAddr.Name = "tProxyAddr";
            this.tProxyAddr.Size = new System.Drawing.Size(183, 22);
            this.tProxyAddr.TabIndex = 2;
            // 
            // lProxyAddr
            // 
            this.lProxyAddr.AutoSize = true;
            this.lProxyAddr.Location = new System.Drawing.Point(27, 59);
            this.lProxyAddr.Name = "lProxyAddr";
            this.lProxyAddr.Size = new System.Drawing.Size(44, 16);
            this.lProxyAddr.TabIndex = 1;
            this.lProxyAddr.Text = "label1";
            // 
            // cbUseProxy
            // 
            this.cbUseProxy.AutoSize = true;
            this.cbUseProxy.Location = new System.Drawing.Point(13, 30);
            this.cbUseProxy.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.cbUseProxy.Name = "cbUseProxy";
            this.cbUseProxy.Size = new System.Drawing.Size(95, 20);
            this.cbUseProxy.TabIndex = 0;
            this.cbUseProxy.Text = "checkBox1";
            this.cbUseProxy.UseVisualStyleBackColor = true;
            this.cbUseProxy.CheckedChanged += new System.EventHandler(this.cbUseProxy_CheckedChanged);
            // 
            // gbLogs
            // 
            this.gbLogs.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.gbLogs.Controls.Add(this.lDays);
            this.gbLogs.Controls.Add(this.nudDays);
            this.gbLogs.Controls.Add(this.cbDeleteLogs);
            this.gbLogs.Controls.Add(this.bShowLogFolder);
            this.gbLogs.Location = new System.Drawing.Point(5, 5);
            this.gbLogs.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.gbLogs.Name = "gbLogs";
            this.gbLogs.Padding = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.gbLogs.Size = new System.Drawing.Size(429, 124);
            this.gbLogs.TabIndex = 0;
            this.gbLogs.TabStop = false;
            this.gbLogs.Text = "groupBox1";
            // 
            // lDays
            // 
            this.lDays.AutoSize = true;
            this.lDays.Location = new System.Drawing.Point(311, 92);
            this.lDays.Name = "lDays";
            this.lDays.Size = new System.Drawing.Size(44, 16);
            this.lDays.TabIndex = 3;
            this.lDays.Text = "label1";
            // 
            // nudDays
            // 
            this.nudDays.Location = new System.Drawing.Point(257, 87);
            this.nudDays.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.nudDays.Maximum = new decimal(new int[] {
            30,
            0,
            0,
            0});
            this.nudDays.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudDays.Name = "nudDays";
            this.nudDays.Size = new System.Drawing.Size(49, 22);
            this.nudDays.TabIndex = 2;
            this.nudDays.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // cbDeleteLogs
            // 
            this.cbDeleteLogs.AutoSize = true;
            this.cbDeleteLogs.Location = new System.Drawing.Point(13, 89);
            this.cbDeleteLogs.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.cbDeleteLogs.Name = "cbDeleteLogs";
            this.cbDeleteLogs.Size = new System.Drawing.Size(95, 20);
            this.cbDeleteLogs.TabIndex = 1;
            this.cbDeleteLogs.Text = "checkBox1";
            this.cbDeleteLogs.UseVisualStyleBackColor = true;
            this.cbDeleteLogs.CheckedChanged += new System.EventHandler(this.cbDeleteLogs_CheckedChanged);
            // 
            // bShowLogFolder
            // 
            this.bShowLogFolder.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.bShowLogFolder.AutoSize = true;
            this.bShowLogFolder.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.bShowLogFolder.Image = global::DesktopCardService.Properties.Resources.folder;
            this.bShowLogFolder.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.bShowLogFolder.Location = new System.Drawing.Point(13, 20);
            this.bShowLogFolder.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.bShowLogFolder.Name = "bShowLogFolder";
            this.bShowLogFolder.Padding = new System.Windows.Forms.Padding(1);
            this.bShowLogFolder.Size = new System.Drawing.Size(409, 50);
            this.bShowLogFolder.TabIndex = 0;
            this.bShowLogFolder.Text = "button1";
            this.bShowLogFolder.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.bShowLogFolder.UseVisualStyleBackColor = true;
            this.bShowLogFolder.Click += new System.EventHandler(this.bShowLogFolder_Click);
            // 
            // tpLicence
            // 
            this.tpLicence.Controls.Add(this.richTextBox1);
            this.tpLicence.Location = new System.Drawing.Point(4, 25);
            this.tpLicence.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.tpLicence.Name = "tpLicence";
            this.tpLicence.Padding = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.tpLicence.Size = new System.Drawing.Size(439, 303);
            this.tpLicence.TabIndex = 2;
            this.tpLicence.Text = "tabPage1";
            this.tpLicence.UseVisualStyleBackColor = true;
            // 
            // richTextBox1
            // 
            this.richTextBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.richTextBox1.Location = new System.Drawing.Point(3, 2);
            this.richTextBox1.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.ReadOnly = true;
            this.richTextBox1.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
            this.richTextBox1.Size = new System.Drawing.Size(433, 299);
            this.richTextBox1.TabIndex = 0;
            this.richTextBox1.Text = "Licence\n1\n2\n3\n4\n5\n6\n7\n8\n9\n0\n1\n2\n3\n4\n5\n6\n7\n8\n9\n0";
            // 
            // lAppNameAndVersion
            // 
            this.lAppNameAndVersion.AutoSize = true;
            this.lAppNameAndVersion.Location = new System.Drawing.Point(7, 155);
            this.lAppNameAndVersion.Name = "lAppNameAndVersion";
            this.lAppNameAndVersion.Size = new System.Drawing.Size(67, 16);
            this.lAppNameAndVersion.TabIndex = 5;
            this.lAppNameAndVersion.Text = "CAHNA v.";
            // 
            // pbLogo
            // 
            this.pbLogo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pbLogo.Location = new System.Drawing.Point(33, 9);
            this.pbLogo.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pbLogo.Name = "pbLogo";
            this.pbLogo.Size = new System.Drawing.Size(400, 144);
            this.pbLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pbLogo.TabIndex = 6;
            this.pbLogo.TabStop = false;
            // 
            // AboutForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(468, 550);
            this.Controls.Add(this.pbLogo);
            this.Controls.Add(this.lAppNameAndVersion);
            this.Controls.Add(this.bClose);
            this.Controls.Add(this.tc);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "AboutForm";
            this.Shown += new System.EventHandler(this.AboutForm_Shown);
            this.tc.ResumeLayout(false);
            this.tpAbout.ResumeLayout(false);
            this.tpAbout.PerformLayout();
            this.tpConfig.ResumeLayout(false);
            this.gbProxy.ResumeLayout(false);
            this.gbProxy.PerformLayout();
            this.gbLogs.ResumeLayout(false);
            this.gbLogs.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudDays)).EndInit();
            this.tpLicence.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pbLogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button bClose;
        private System.Windows.Forms.TabControl tc;
        private System.Windows.Forms.TabPage tpAbout;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label lAppName;
        private System.Windows.Forms.TabPage tpConfig;
        private System.Windows.Forms.TabPage tpLicence;
        private System.Windows.Forms.GroupBox gbLogs;
        private System.Windows.Forms.Button bShowLogFolder;
        private System.Windows.Forms.CheckBox cbDeleteLogs;
        private System.Windows.Forms.Label lDays;
        private System.Windows.Forms.NumericUpDown nudDays;
        private System.Windows.Forms.GroupBox gbProxy;
        private System.Windows.Forms.CheckBox cbUseProxy;
        private System.Windows.Forms.TextBox tProxyPort;
        private System.Windows.Forms.Label lProxyPort;
        private System.Windows.Forms.TextBox tProxyAddr;
        private System.Windows.Forms.Label lProxyAddr;
        private System.Windows.Forms.TextBox tProxyPass;
        private System.Windows.Forms.Label lProxyPass;
        private System.Windows.Forms.TextBox tProxyUser;
        private System.Windows.Forms.Label lProxyUser;
        private System.Windows.Forms.RichTextBox richTextBox1;
        private System.Windows.Forms.Button bConfigSave;
        private System.Windows.Forms.Label lAppNameAndVersion;
        private System.Windows.Forms.PictureBox pbLogo;
    }
}
