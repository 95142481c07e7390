/*
 * Builds a settings window that, once shown, keeps only its configuration tab, with options for
 * log cleanup and an outbound proxy. Control texts come from Lang when the form is shown. Each
 * time the configuration tab is selected, the current values are copied from the static Config
 * class into the controls. Saving checks the proxy fields through a UriBuilder, writes the
 * accepted values back to Config and then calls Config.Save. The two checkbox handlers enable or
 * disable the inputs that depend on them, and showConfig calls them directly so the enabled state
 * matches the loaded values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;


namespace DesktopCardService {
    public partial class AboutForm : Form {
        public AboutForm() {
            InitializeComponent();
        }

        /// <summary>
        /// All labels are set first; the tab changes at the end raise SelectedIndexChanged, which
        /// loads the stored settings into the controls.
        /// </summary>
        private void AboutForm_Shown(object sender, EventArgs e) {
            Icon = Properties.Resources.css;
            pbLogo.Image = Properties.Resources.css_logo;

            this.Text = Lang.GetText(Lang.AppNameUser);
            tpAbout.Text = Lang.GetText(Lang.TabPageAbout);
            tpConfig.Text = Lang.GetText(Lang.TabPageConfig);
            tpLicence.Text = Lang.GetText(Lang.TabPageLicence);

            // Both version labels append the executing assembly's version, for example name + "
            // v.1.2.0.0".
            lAppNameAndVersion.Text = Lang.GetText(Lang.AppNameUser)  + " v." + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            bClose.Text = Lang.GetText(Lang.BClose);
            lAppName.Text = Lang.GetText(Lang.AppNameUser) + " v." + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            gbLogs.Text = Lang.GetText(Lang.ConfigLogsGroup);
            bShowLogFolder.Text = Lang.GetText(Lang.ConfigLogsShowFolder);
            cbDeleteLogs.Text = Lang.GetText(Lang.ConfigLogsDeleteOldLogs);
            lDays.Text = Lang.GetText(Lang.ConfigLogsDeleteOldLogsDays);

            gbProxy.Text = Lang.GetText(Lang.ConfigProxyGroup);
            cbUseProxy.Text = Lang.GetText(Lang.ConfigProxyEnabled);
            lProxyAddr.Text = Lang.GetText(Lang.ConfigProxyAddress);
            lProxyPort.Text = Lang.GetText(Lang.ConfigProxyPort);
            lProxyUser.Text = Lang.GetText(Lang.ConfigProxyUser);
            lProxyPass.Text = Lang.GetText(Lang.ConfigProxyPass);

            bConfigSave.Text = Lang.GetText(Lang.ConfigSave);


            tc.SelectedTab = tpConfig; // wybór przed usunięciem pozostałych zakładek pokazuje ją i wczytuje ustawienia (showConfig)
            tc.TabPages.Remove(tpAbout);
            tc.TabPages.Remove(tpLicence);

            // After the two removals tpConfig is the only page left, so index 0 is that page.
            tc.SelectedIndex = 0;
        }

        private void bClose_Click(object sender, EventArgs e) {
            this.Close();
        }


        // Config
        private void showConfig() {
            // A stored 0 means cleanup is off, and the spinner then shows 7 as a suggestion. Any
            // other stored value must lie within the spinner's range of 1 to 30, because
            // NumericUpDown throws when Value is set outside Minimum..Maximum.
            if (Config.DeleteLogsDays == 0) {
                cbDeleteLogs.Checked = false;
                nudDays.Value = 7;
            } else {
                cbDeleteLogs.Checked = true;
                nudDays.Value = Config.DeleteLogsDays;
            }

            if(Config.UseProxy) {
                cbUseProxy.Checked = true;
            } else {
                cbUseProxy.Checked = false;
            }

            tProxyAddr.Text = Config.ProxyAddr;
            tProxyPort.Text = Config.ProxyPort.ToString();
            tProxyUser.Text = Config.ProxyUser;
            tProxyPass.Text = Config.ProxyPass;

            // A null sender refreshes the enabled states without moving focus, because
            // cbUseProxy_CheckedChanged focuses the address box only when sender is non-null.
            cbDeleteLogs_CheckedChanged(null, null);
            cbUseProxy_CheckedChanged(null, null);

            bShowLogFolder.Focus();
        }

        /// <summary>
        /// The proxy checks stop at the first bad field, show the same error message and focus that
        /// field. Nothing is written to Config and nothing is saved until every proxy check passes.
        /// </summary>
        private void bConfigSave_Click(object sender, EventArgs e) {
            // Sprawdzanie czy poprawnie jest wprowadzone proxy
            if((cbUseProxy.Checked)) {
                UriBuilder proxyUri;

                // Czy dane porawne
                try {
                    proxyUri = new UriBuilder(tProxyAddr.Text);

                    // An empty or unparsable host is sent to the same catch as exceptions from the
                    // constructor.
                    if(Uri.CheckHostName(proxyUri.Host) == UriHostNameType.Unknown) {
                        throw new Exception();
                    }

                    if(proxyUri.Scheme != Uri.UriSchemeHttp && proxyUri.Scheme != Uri.UriSchemeHttps) {
                        throw new Exception();
                    }
                } catch {
                    MessageBox.Show(Lang.GetText(Lang.ConfigProxyDataErrorMsg), Lang.GetText(Lang.AppNameUser), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    tProxyAddr.Focus();
                    return;
                }

                // Port podany czy liczba czy nie
                if(tProxyPort.Text != "" ) {
                    try {
                        // Non-numeric text fails in Convert.ToInt32. The box allows five digits,
                        // so values up to 99999 can be typed, and the Port setter rejects any
                        // above 65535. Both failures end in the catch.
                        proxyUri.Port = Convert.ToInt32(tProxyPort.Text);
                    } catch {
                        MessageBox.Show(Lang.GetText(Lang.ConfigProxyDataErrorMsg), Lang.GetText(Lang.AppNameUser), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        tProxyPort.Focus();
                        return;
                    }
                }

                // Username
                if(tProxyUser.Text != "" ) {
                    try {
                        proxyUri.UserName = tProxyUser.Text;
                    } catch {
                        MessageBox.Show(Lang.GetText(Lang.ConfigProxyDataErrorMsg), Lang.GetText(Lang.AppNameUser), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        tProxyUser.Focus();
                        return;
                    }
                }

                // Password i czy jest username
                if(tProxyPass.Text != "") {
                    // A password is refused unless a user name is also given.
                    if(tProxyUser.Text == "") {
                        MessageBox.Show(Lang.GetText(Lang.ConfigProxyDataErrorMsg), Lang.GetText(Lang.AppNameUser), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        tProxyUser.Focus();
                        return;
                    }

                    try {
                        proxyUri.Password = tProxyPass.Text;
                    } catch {
                        MessageBox.Show(Lang.GetText(Lang.ConfigProxyDataErrorMsg), Lang.GetText(Lang.AppNameUser), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        tProxyPass.Focus();
                        return;
                    }
                }


                
                // Zapiz w Config
                Config.ProxyAddr = proxyUri.Scheme + Uri.SchemeDelimiter + proxyUri.Host;
                Config.ProxyPort = proxyUri.Port;
                Config.ProxyUser = proxyUri.UserName;
                Config.ProxyPass = proxyUri.Password;
                Config.UseProxy = true;
            } else {
                // Unchecking clears only UseProxy; the stored address and credentials stay in
                // Config.
                Config.UseProxy = false;
            }

            // Logs
            if(cbDeleteLogs.Checked) {
                if(nudDays.Value < 0) {
                    nudDays.Value = 7;
                }
                if(nudDays.Value > 30) {
                    nudDays.Value = 30;
                }

                Config.DeleteLogsDays = (int)nudDays.Value;
            } else {
                // 0 is the value that showConfig reads back as cleanup being off.
                Config.DeleteLogsDays = 0;
            }
                        
            // A failed save only shows an error. The form stays open, and Config keeps the new
            // values in memory.
            if(!Config.Save()) {
                MessageBox.Show(Lang.GetText(Lang.ConfigSaveErrorMsg), Lang.GetText(Lang.AppNameUser), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void cbDeleteLogs_CheckedChanged(object sender, EventArgs e) {
            if(cbDeleteLogs.Checked) {
                nudDays.Enabled = true;
            } else {
                nudDays.Enabled = false;
            }
        }

        private void cbUseProxy_CheckedChanged(object sender, EventArgs e) {
            if(cbUseProxy.Checked) {
                tProxyAddr.Enabled = true;
                tProxyPort.Enabled = true;
                tProxyUser.Enabled = true;
                tProxyPass.Enabled = true;

                if(sender != null) {
                    tProxyAddr.Focus();
                }
            } else {
                tProxyAddr.Enabled = false;
                tProxyPort.Enabled = false;
                tProxyUser.Enabled = false;
                tProxyPass.Enabled = false;
            }
        }



        /// <summary>
        /// Runs every time the configuration tab becomes selected, so it reloads Config and drops
        /// any edits that were not saved.
        /// </summary>
        private void tc_SelectedIndexChanged(object sender, EventArgs e) {
            if(tc.SelectedTab == tpConfig) {
                showConfig();
            }
        }
        



        /// <summary>
        /// Nothing happens when GetLogsFolder returns null. Any exception from Process.Start is
        /// ignored, so the user sees no message.
        /// </summary>
        private void bShowLogFolder_Click(object sender, EventArgs e) {
            string path = LogClass.GetLogsFolder();

            if(path != null) {
                try {
                    Process.Start(path);
                } catch {
                }
            }
        }
        

    }
}
