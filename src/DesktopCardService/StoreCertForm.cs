/*
 * Shows a modal PIN dialog for writing a certificate to a card. The constructor only stores the
 * certificate and card details. The Shown handler fills every label from Lang texts and those
 * stored values. The OK handler checks the PIN length before copying the PIN into the public pin
 * field. A caller should read pin only after the dialog returns DialogResult.OK, because Cancel
 * closes the form without setting it.
 */
using System;
using System.Windows.Forms;

namespace DesktopCardService
{
	/// <summary>
	/// Okno PIN przy zapisie certyfikatu na kartę: dane certyfikatu, dane karty i PIN.
	/// </summary>
	public partial class StoreCertForm : Form
	{
		private string rName;
		private string cNr;
		private int pMin;
		private int pMax;
		/// <summary>
		/// Token flag bits. Only CKF_USER_PIN_FINAL_TRY is tested: it shows the warning label and
		/// adds the last-try line to the bad-PIN message.
		/// </summary>
		private uint cFlags;
		private string cSN, cSubject, cIssuer, cValidity;
		/// <summary>
		/// When true, the Shown handler first pops a warning that a PIN was incorrect, then focuses
		/// the PIN box.
		/// </summary>
		private bool showBadPinMB;
		public string pin;

		public StoreCertForm(string readerName, int cardType, string cardNr, int minPin, int maxPin, uint flags, string certSerialNr, string certSubject, string certIssuer, string certValidity, bool showMB)
		{
			InitializeComponent();

			rName = readerName;
			cNr = cardNr;
			pMin = minPin;
			pMax = maxPin;
			cFlags = flags;
			cSN = certSerialNr;
			cSubject = certSubject;
			cIssuer = certIssuer;
			cValidity = certValidity;
			showBadPinMB = showMB;
		}

		/// <summary>
		/// Labels are filled when the form is shown, not in the constructor, so the bad-PIN message
		/// box opens over a form whose texts are already set.
		/// </summary>
		private void StoreCertForm_Shown(object sender, EventArgs e)
		{
			this.Icon = global::DesktopCardService.Properties.Resources.css;
			pbLogo.Image = Properties.Resources.css_logo;

			//teksty
			this.Text = Lang.GetText(Lang.AppNameUser);
			lTitle.Text = Lang.GetText(Lang.StoreTitle);
			gbCertData.Text = Lang.GetText(Lang.StoreCertData);
			llCertSubject.Text = Lang.GetText(Lang.StoreCertSubject);
			lCertSubject.Text = cSubject;
			llCertIssuer.Text = Lang.GetText(Lang.StoreCertIssuer);
			lCertIssuer.Text = cIssuer;
			llCertValidity.Text = Lang.GetText(Lang.StoreCertValidity);
			lCertValidity.Text = cValidity;
			llCertSN.Text = Lang.GetText(Lang.StoreCertSN);
			lCertSN.Text = cSN;
			gbCardsData.Text = Lang.GetText(Lang.GeneCardsData);
			llReaderName.Text = Lang.GetText(Lang.GeneReaderName);
			lReaderName.Text = rName;
			llCardSN.Text = Lang.GetText(Lang.GeneCardSN);
			lCardSN.Text = cNr;
			lPINWarning.Text = Lang.GetText(Lang.GenePINWarning);
			if ((cFlags & PKCS11Wrapper.Pkcs11Const.CKF_USER_PIN_FINAL_TRY) != 0)
				lPINWarning.Show();
			lPIN.Text = Lang.GetText(Lang.GenePINEnter);
			lPINlen.Text = Lang.GetPINLen(pMin, pMax);
			lCardWarning.Text = Lang.GetText(Lang.StoreCertWarning);
			bOk.Text = Lang.GetText(Lang.BOk);
			bCancel.Text = Lang.GetText(Lang.BCancel);

			if (showBadPinMB)
			{
				string txt = Lang.GetText(Lang.GenePinIncorrect);
				// The same final-try test as above runs again here, this time to extend the
				// message box text rather than the label.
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
			// The length must lie in the inclusive range pMin..pMax. With 4 and 8, a 3-character
			// PIN is refused and the form stays open with focus back on the box. Any 4 to 8
			// characters are accepted, and their content is not checked.
			if (tPin.Text.Length < pMin || tPin.Text.Length > pMax)
			{
				MessageBox.Show(Lang.GetText(Lang.GenePINLen), Lang.GetText(Lang.AppNameUser), MessageBoxButtons.OK, MessageBoxIcon.Warning);
				tPin.Focus();
				return;
			}

			pin = tPin.Text;
			this.DialogResult = DialogResult.OK;
			this.Close();
		}
	}
}
