using System;
using System.Windows.Forms;
using System.Drawing;

namespace DesktopCardService
{
	public partial class GenerateForm : Form
	{
		private string rName;
		private string cNr;
		private int cType;
		private int pMin;
		private int pMax;
		private int kAlg;
		private int kLen;
		private uint cFlags;
		private bool showBadPinMB;
		public string pin;

		public GenerateForm(string readerName, int cardType, string cardNr, int minPin, int maxPin, uint flags, int keyAlg, int keyLen, bool showMB)
		{
			InitializeComponent();

			rName = readerName;
			cType = cardType;
			// For a Minevel card the number is shown in four groups of four, e.g. "1234567812345678"
			// becomes "1234 5678 1234 5678". A number shorter than 16 characters makes Substring
			// throw, and it is then shown unchanged. Characters past the sixteenth are not shown.
			if (cardType == NqcertmgrImplementation.Card_Type_Minevel)
			{
				try
				{
					cNr = cardNr.Substring(0, 4) + " " + cardNr.Substring(4, 4) + " " + cardNr.Substring(8, 4) + " " + cardNr.Substring(12, 4);
				}
				catch
				{
					cNr = cardNr;
				}
			}
			else
			{
				cNr = cardNr;
			}
			pMin = minPin;
			pMax = maxPin;
			cFlags = flags;
			kAlg = keyAlg;
			kLen = keyLen;
			showBadPinMB = showMB;
		}

		private string getAlgText(int alg)
		{
			switch (alg)
			{
				case NqcertmgrImplementation.ALG_RSA: return "RSA";
				case NqcertmgrImplementation.ALG_EC: return "ECC";
			}

			return "";
		}

		/// <summary>
		/// RSA shows the bare length, EC adds a "P" prefix, e.g. 256 gives "P256".
		/// Other ids give an empty string.
		/// </summary>
		private string getAlgParam(int alg, int len)
		{
			switch (alg)
			{
				case NqcertmgrImplementation.ALG_RSA: return len.ToString();
				case NqcertmgrImplementation.ALG_EC: return "P" + len.ToString();
			}

			return "";
		}		
		
		private void GenerateForm_Shown(object sender, EventArgs e)
		{
			this.Icon = global::DesktopCardService.Properties.Resources.css;

			pbLogo.Image = Properties.Resources.css_logo;

			//teksty
			this.Text = Lang.GetText(Lang.AppNameUser);

			lTitle.Text = Lang.GetText(Lang.GeneTitle);
			gbCardsData.Text = Lang.GetText(Lang.GeneCardsData);
			llReaderName.Text = Lang.GetText(Lang.GeneReaderName);
			lReaderName.Text = rName;
			llCardSN.Text = Lang.GetText(Lang.GeneCardSN);
			lCardSN.Text = cNr;
			gbKeyData.Text = Lang.GetText(Lang.GeneKeyData);
			llKeyAlg.Text = Lang.GetText(Lang.GeneKeyAlg);
			lKeyAlg.Text = getAlgText(kAlg);
			llKeyParam.Text = Lang.GetText(Lang.GeneKeyParam);
			lKeyParam.Text = getAlgParam(kAlg, kLen);
			lPINWarning.Text = Lang.GetText(Lang.GenePINWarning);
			if ((cFlags & PKCS11Wrapper.Pkcs11Const.CKF_USER_PIN_FINAL_TRY) != 0)
				lPINWarning.Show();
			lPIN.Text = Lang.GetText(Lang.GenePINEnter);
			lPINlen.Text = Lang.GetPINLen(pMin, pMax);
			lCardWarning.Text = Lang.GetText(Lang.GeneCardWarning);

			bOk.Text = Lang.GetText(Lang.BOk);
			bCancel.Text = Lang.GetText(Lang.BCancel);

			// The texts are filled in before this modal box, so the form behind it is already
			// complete. The last-try hint is added only when the token reports its final PIN try.
			if (showBadPinMB)
			{
				string txt = Lang.GetText(Lang.GenePinIncorrect);
				if ((cFlags & PKCS11Wrapper.Pkcs11Const.CKF_USER_PIN_FINAL_TRY) != 0)
					txt += "\n\n" + Lang.GetText(Lang.GenePinLastTry);
				MessageBox.Show(txt, Lang.GetText(Lang.AppNameUser), MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}

			tPin.Focus();

		}
		
		private void bCancel_Click(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
			this.Close();
		}

		private void bOk_Click(object sender, EventArgs e)
		{
			// Both bounds are inclusive: with pMin 6 and pMax 8, lengths 6, 7 and 8 pass. On a bad
			// length the form stays open.
			if (tPin.Text.Length < pMin || tPin.Text.Length > pMax)
			{
				MessageBox.Show(Lang.GetText(Lang.GenePINLen), Lang.GetText(Lang.AppNameUser), MessageBoxButtons.OK, MessageBoxIcon.Warning);
				tPin.Focus();
				return;
			}

			// pin is set only on this OK path, so after Cancel it keeps its earlier value.
			pin = tPin.Text;
			this.DialogResult = DialogResult.OK;
			this.Close();
		}
	}
}
