namespace DesktopCardService
{
	partial class StoreCertForm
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

		private System.Windows.Forms.Label NewLabel(System.Windows.Forms.Control parent, string name, int x, int y, int w, int h)
		{
			System.Windows.Forms.Label l = new System.Windows.Forms.Label();
			l.Location = new System.Drawing.Point(x, y);
			l.Name = name;
			l.Size = new System.Drawing.Size(w, h);
			l.Text = name;
			parent.Controls.Add(l);
			return l;
		}

		private void InitializeComponent()
		{
			this.pbLogo = new System.Windows.Forms.PictureBox();
			this.tPin = new System.Windows.Forms.TextBox();
			this.bCancel = new System.Windows.Forms.Button();
			this.bOk = new System.Windows.Forms.Button();
			this.gbCertData = new System.Windows.Forms.GroupBox();
			this.gbCardsData = new System.Windows.Forms.GroupBox();
			((System.ComponentModel.ISupportInitialize)(this.pbLogo)).BeginInit();
			this.SuspendLayout();
			// 
			// pbLogo
			// 
			this.pbLogo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.pbLogo.Location = new System.Drawing.Point(36, 11);
			this.pbLogo.Name = "pbLogo";
			this.pbLogo.Size = new System.Drawing.Size(400, 144);
			this.pbLogo.TabStop = false;
			this.lTitle = NewLabel(this, "lTitle", 9, 168, 444, 23);
			this.lTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 10.2F, System.Drawing.FontStyle.Bold);
			this.lTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// gbCertData
			// 
			this.gbCertData.Location = new System.Drawing.Point(13, 197);
			this.gbCertData.Name = "gbCertData";
			this.gbCertData.Size = new System.Drawing.Size(443, 136);
			this.llCertSubject = NewLabel(this.gbCertData, "llCertSubject", 20, 24, 130, 16);
			this.lCertSubject = NewLabel(this.gbCertData, "lCertSubject", 158, 24, 275, 16);
			this.llCertIssuer = NewLabel(this.gbCertData, "llCertIssuer", 20, 50, 130, 16);
			this.lCertIssuer = NewLabel(this.gbCertData, "lCertIssuer", 158, 50, 275, 16);
			this.llCertValidity = NewLabel(this.gbCertData, "llCertValidity", 20, 76, 130, 16);
			this.lCertValidity = NewLabel(this.gbCertData, "lCertValidity", 158, 76, 275, 16);
			this.llCertSN = NewLabel(this.gbCertData, "llCertSN", 20, 102, 130, 16);
			this.lCertSN = NewLabel(this.gbCertData, "lCertSN", 158, 102, 275, 16);
			// 
			// gbCardsData
			// 
			this.gbCardsData.Location = new System.Drawing.Point(13, 339);
			this.gbCardsData.Name = "gbCardsData";
			this.gbCardsData.Size = new System.Drawing.Size(443, 84);
			this.llReaderName = NewLabel(this.gbCardsData, "llReaderName", 20, 28, 130, 16);
			this.lReaderName = NewLabel(this.gbCardsData, "lReaderName", 158, 28, 275, 16);
			this.llCardSN = NewLabel(this.gbCardsData, "llCardSN", 20, 55, 130, 16);
			this.lCardSN = NewLabel(this.gbCardsData, "lCardSN", 158, 55, 275, 16);
			this.lPINWarning = NewLabel(this, "lPINWarning", 12, 426, 441, 43);
			this.lPINWarning.ForeColor = System.Drawing.Color.Red;
			this.lPINWarning.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.lPINWarning.Visible = false;
			this.lPIN = NewLabel(this, "lPIN", 20, 478, 230, 16);
			// 
			// tPin
			// 
			this.tPin.Location = new System.Drawing.Point(255, 475);
			this.tPin.Name = "tPin";
			this.tPin.PasswordChar = '*';
			this.tPin.Size = new System.Drawing.Size(150, 22);
			this.tPin.TabIndex = 0;
			this.lPINlen = NewLabel(this, "lPINlen", 255, 500, 200, 16);
			this.lCardWarning = NewLabel(this, "lCardWarning", 12, 522, 441, 40);
			this.lCardWarning.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// bOk
			// 
			this.bOk.Location = new System.Drawing.Point(255, 574);
			this.bOk.Name = "bOk";
			this.bOk.Size = new System.Drawing.Size(93, 27);
			this.bOk.TabIndex = 1;
			this.bOk.Text = "bOk";
			this.bOk.Click += new System.EventHandler(this.bOk_Click);
			// 
			// bCancel
			// 
			this.bCancel.Location = new System.Drawing.Point(363, 574);
			this.bCancel.Name = "bCancel";
			this.bCancel.Size = new System.Drawing.Size(93, 27);
			this.bCancel.TabIndex = 2;
			this.bCancel.Text = "bCancel";
			this.bCancel.Click += new System.EventHandler(this.bCancel_Click);
			// 
			// StoreCertForm
			// 
			this.AcceptButton = this.bOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(468, 616);
			this.Controls.Add(this.bOk);
			this.Controls.Add(this.bCancel);
			this.Controls.Add(this.tPin);
			this.Controls.Add(this.gbCardsData);
			this.Controls.Add(this.gbCertData);
			this.Controls.Add(this.pbLogo);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "StoreCertForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "StoreCertForm";
			this.TopMost = true;
			this.Shown += new System.EventHandler(this.StoreCertForm_Shown);
			((System.ComponentModel.ISupportInitialize)(this.pbLogo)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private System.Windows.Forms.PictureBox pbLogo;
		private System.Windows.Forms.TextBox tPin;
		private System.Windows.Forms.Button bCancel;
		private System.Windows.Forms.Button bOk;
		private System.Windows.Forms.Label lTitle;
		private System.Windows.Forms.GroupBox gbCertData;
		private System.Windows.Forms.Label llCertSubject, lCertSubject, llCertIssuer, lCertIssuer;
		private System.Windows.Forms.Label llCertValidity, lCertValidity, llCertSN, lCertSN;
		private System.Windows.Forms.GroupBox gbCardsData;
		private System.Windows.Forms.Label llReaderName, lReaderName, llCardSN, lCardSN;
		private System.Windows.Forms.Label lPINWarning;
		private System.Windows.Forms.Label lPIN;
		private System.Windows.Forms.Label lPINlen;
		private System.Windows.Forms.Label lCardWarning;
	}
}
