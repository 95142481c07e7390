namespace DesktopCardService
{
	partial class GenerateForm
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.pbLogo = new System.Windows.Forms.PictureBox();
			this.tPin = new System.Windows.Forms.TextBox();
			this.bCancel = new System.Windows.Forms.Button();
			this.bOk = new System.Windows.Forms.Button();
			this.lTitle = new System.Windows.Forms.Label();
			this.gbCardsData = new System.Windows.Forms.GroupBox();
			this.lCardSN = new System.Windows.Forms.Label();
			this.llCardSN = new System.Windows.Forms.Label();
			this.lReaderName = new System.Windows.Forms.Label();
			this.llReaderName = new System.Windows.Forms.Label();
			this.gbKeyData = new System.Windows.Forms.GroupBox();
			this.lKeyParam = new System.Windows.Forms.Label();
			this.llKeyParam = new System.Windows.Forms.Label();
			this.lKeyAlg = new System.Windows.Forms.Label();
			this.llKeyAlg = new System.Windows.Forms.Label();
			this.lPINWarning = new System.Windows.Forms.Label();
			this.lPIN = new System.Windows.Forms.Label();
			this.lPINlen = new System.Windows.Forms.Label();
			this.lCardWarning = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.pbLogo)).BeginInit();
			this.gbCardsData.SuspendLayout();
			this.gbKeyData.SuspendLayout();
			this.SuspendLayout();
			// 
			// pbLogo
			// 
			this.pbLogo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.pbLogo.InitialImage = null;
			this.pbLogo.Location = new System.Drawing.Point(36, 11);
			this.pbLogo.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			this.pbLogo.Name = "pbLogo";
			this.pbLogo.Size = new System.Drawing.Size(400, 144);
			this.pbLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pbLogo.TabIndex = 7;
			this.pbLogo.TabStop = false;
			// 
			// tPin
			// 
			this.tPin.Location = new System.Drawing.Point(255, 433);
			this.tPin.Name = "tPin";
			this.tPin.PasswordChar = '*';
			this.tPin.Size = new System.Drawing.Size(150, 22);
			this.tPin.TabIndex = 9;
			// 
			// bCancel
			// 
			this.bCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.bCancel.Location = new System.Drawing.Point(363, 584);
			this.bCancel.Name = "bCancel";
			this.bCancel.Size = new System.Drawing.Size(93, 27);
			this.bCancel.TabIndex = 100;
			this.bCancel.Text = "bCancel";
			this.bCancel.UseVisualStyleBackColor = true;
			this.bCancel.Click += new System.EventHandler(this.bCancel_Click);
			// 
			// bOk
			// 
			this.bOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.bOk.Location = new System.Drawing.Point(255, 584);
			this.bOk.Name = "bOk";
			this.bOk.Size = new System.Drawing.Size(93, 27);
			this.bOk.TabIndex = 11;
			this.bOk.Text = "bOk";
			this.bOk.UseVisualStyleBackColor = true;
			this.bOk.Click += new System.EventHandler(this.bOk_Click);
			// 
			// lTitle
			// 
			this.lTitle.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.lTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
			this.lTitle.Location = new System.Drawing.Point(9, 168);
			this.lTitle.Name = "lTitle";
			this.lTitle.Size = new System.Drawing.Size(444, 23);
			this.lTitle.TabIndex = 101;
			this.lTitle.Text = "lTitle";
			this.lTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// gbCardsData
			// 
			this.gbCardsData.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.gbCardsData.Controls.Add(this.lCardSN);
			this.gbCardsData.Controls.Add(this.llCardSN);
			this.gbCardsData.Controls.Add(this.lReaderName);
			this.gbCardsData.Controls.Add(this.llReaderName);
			this.gbCardsData.Location = new System.Drawing.Point(13, 207);
			this.gbCardsData.Name = "gbCardsData";
			this.gbCardsData.Size = new System.Drawing.Size(443, 84);
			this.gbCardsData.TabIndex = 102;
			this.gbCardsData.TabStop = false;
			this.gbCardsData.Text = "gbCardsData";
			// 
			// lCardSN
			// 
			this.lCardSN.AutoSize = true;
			this.lCardSN.Location = new System.Drawing.Point(158, 55);
			this.lCardSN.Name = "lCardSN";
			this.lCardSN.Size = new System.Drawing.Size(58, 16);
			this.lCardSN.TabIndex = 3;
			this.lCardSN.Text = "lCardSN";
			// 
			// llCardSN
			// 
			this.llCardSN.AutoSize = true;
			this.llCardSN.Location = new System.Drawing.Point(20, 55);
			this.llCardSN.Name = "llCardSN";
			this.llCardSN.Size = new System.Drawing.Size(61, 16);
			this.llCardSN.TabIndex = 2;
			this.llCardSN.Text = "llCardSN";
			// 
			// lReaderName
			// 
			this.lReaderName.AutoSize = true;
			this.lReaderName.Location = new System.Drawing.Point(158, 28);
			this.lReaderName.Name = "lReaderName";
			this.lReaderName.Size = new System.Drawing.Size(93, 16);
			this.lReaderName.TabIndex = 1;
			this.lReaderName.Text = "lReaderName";
			// 
			// llReaderName
			// 
			this.llReaderName.AutoSize = true;
			this.llReaderName.Location = new System.Drawing.Point(20, 28);
			this.llReaderName.Name = "llReaderName";
			this.llReaderName.Size = new System.Drawing.Size(96, 16);
			this.llReaderName.TabIndex = 0;
			this.llReaderName.Text = "llReaderName";
			// 
			// gbKeyData
			// 
			this.gbKeyData.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.gbKeyData.Controls.Add(this.lKeyParam);
			this.gbKeyData.Controls.Add(this.llKeyParam);
			this.gbKeyData.Controls.Add(this.lKeyAlg);
			this.gbKeyData.Controls.Add(this.llKeyAlg);
			this.gbKeyData.Location = new System.Drawing.Point(13, 297);
			this.gbKeyData.Name = "gbKeyData";
			this.gbKeyData.Size = new System.Drawing.Size(443, 84);
			this.gbKeyData.TabIndex = 103;
			this.gbKeyData.TabStop = false;
			this.gbKeyData.Text = "gbKeyData";
			// 
			// lKeyParam
			// 
			this.lKeyParam.AutoSize = true;
			this.lKeyParam.Location = new System.Drawing.Point(158, 55);
			this.lKeyParam.Name = "lKeyParam";
			this.lKeyParam.Size = new System.Drawing.Size(73, 16);
			this.lKeyParam.TabIndex = 3;
			this.lKeyParam.Text = "lKeyParam";
			// 
			// llKeyParam
			// 
			this.llKeyParam.AutoSize = true;
			this.llKeyParam.Location = new System.Drawing.Point(20, 55);
			this.llKeyParam.Name = "llKeyParam";
			this.llKeyParam.Size = new System.Drawing.Size(76, 16);
			this.llKeyParam.TabIndex = 2;
			this.llKeyParam.Text = "llKeyParam";
			// 
			// lKeyAlg
			// 
			this.lKeyAlg.AutoSize = true;
			this.lKeyAlg.Location = new System.Drawing.Point(158, 28);
			this.lKeyAlg.Name = "lKeyAlg";
			this.lKeyAlg.Size = new System.Drawing.Size(53, 16);
			this.lKeyAlg.TabIndex = 1;
			this.lKeyAlg.Text = "lKeyAlg";
			// 
			// llKeyAlg
			// 
			this.llKeyAlg.AutoSize = true;
			this.llKeyAlg.Location = new System.Drawing.Point(20, 28);
			this.llKeyAlg.Name = "llKeyAlg";
			this.llKeyAlg.Size = new System.Drawing.Size(56, 16);
			this.llKeyAlg.TabIndex = 0;
			this.llKeyAlg.Text = "llKeyAlg";
			// 
			// lPINWarning
			// 
			this.lPINWarning.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.lPINWarning.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
			this.lPINWarning.Location = new System.Drawing.Point(12, 384);
			this.lPINWarning.Name = "lPINWarning";
			this.lPINWarning.Size = new System.Drawing.Size(441, 43);
			this.lPINWarning.TabIndex = 104;
			this.lPINWarning.Text = "lPINWarning";
			this.lPINWarning.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.lPINWarning.Visible = false;
			// 
			// lPIN
			// 
			this.lPIN.AutoSize = true;
			this.lPIN.Location = new System.Drawing.Point(65, 436);
			this.lPIN.Name = "lPIN";
			this.lPIN.Size = new System.Drawing.Size(32, 16);
			this.lPIN.TabIndex = 105;
			this.lPIN.Text = "lPIN";
			// 
			// lPINlen
			// 
			this.lPINlen.AutoSize = true;
			this.lPINlen.Location = new System.Drawing.Point(263, 458);
			this.lPINlen.Name = "lPINlen";
			this.lPINlen.Size = new System.Drawing.Size(50, 16);
			this.lPINlen.TabIndex = 106;
			this.lPINlen.Text = "lPINlen";
			// 
			// lCardWarning
			// 
			this.lCardWarning.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.lCardWarning.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
			this.lCardWarning.Location = new System.Drawing.Point(12, 483);
			this.lCardWarning.Name = "lCardWarning";
			this.lCardWarning.Size = new System.Drawing.Size(441, 86);
			this.lCardWarning.TabIndex = 107;
			this.lCardWarning.Text = "lCardWarning";
			this.lCardWarning.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// GenerateForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(468, 632);
			this.Controls.Add(this.lCardWarning);
			this.Controls.Add(this.lPINlen);
			this.Controls.Add(this.lPIN);
			this.Controls.Add(this.lPINWarning);
			this.Controls.Add(this.gbKeyData);
			this.Controls.Add(this.gbCardsData);
			this.Controls.Add(this.lTitle);
			this.Controls.Add(this.bOk);
			this.Controls.Add(this.bCancel);
			this.Controls.Add(this.tPin);
			this.Controls.Add(this.pbLogo);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "GenerateForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "GenerateForm";
			this.TopMost = true;
			this.Shown += new System.EventHandler(this.GenerateForm_Shown);
			((System.ComponentModel.ISupportInitialize)(this.pbLogo)).EndInit();
			this.gbCardsData.ResumeLayout(false);
			this.gbCardsData.PerformLayout();
			this.gbKeyData.ResumeLayout(false);
			this.gbKeyData.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private System.Windows.Forms.PictureBox pbLogo;
		private System.Windows.Forms.TextBox tPin;
		private System.Windows.Forms.Button bCancel;
		private System.Windows.Forms.Button bOk;
		private System.Windows.Forms.Label lTitle;
		private System.Windows.Forms.GroupBox gbCardsData;
		private System.Windows.Forms.Label lReaderName;
		private System.Windows.Forms.Label llReaderName;
		private System.Windows.Forms.Label lCardSN;
		private System.Windows.Forms.Label llCardSN;
		private System.Windows.Forms.GroupBox gbKeyData;
		private System.Windows.Forms.Label lKeyParam;
		private System.Windows.Forms.Label llKeyParam;
		private System.Windows.Forms.Label lKeyAlg;
		private System.Windows.Forms.Label llKeyAlg;
		private System.Windows.Forms.Label lPINWarning;
		private System.Windows.Forms.Label lPIN;
		private System.Windows.Forms.Label lPINlen;
		private System.Windows.Forms.Label lCardWarning;
	}
}
