/*
 * Drives the settings window, AboutForm, on its own STA thread with a message loop, setting
 * controls and clicking through Invoke as a user would. Save reports whether an error message
 * window appeared. The test tries invalid proxy inputs before a valid one, then reruns Config's
 * static constructor and reopens the form to check both the stored values and the fields shown.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DesktopCardService;
using Xunit;

// Okno ustawień (program bez argumentów), obsługiwane jak przez użytkownika.
public class SettingsTests
{
    static AboutForm Open()
    {
        AboutForm form = null;
        ManualResetEvent shown = new ManualResetEvent(false);
        // WinForms needs an STA thread running Application.Run; the Shown event tells the test the
        // form is ready.
        Thread t = new Thread(() => { form = new AboutForm(); form.Shown += (s, e) => shown.Set(); Application.Run(form); });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        Assert.True(shown.WaitOne(30000));
        Thread.Sleep(300);
        return form;
    }

    static T Get<T>(Form f, string name) where T : Control
    {
        return (T)f.Controls.Find(name, true)[0];
    }

    static void Set(Form f, string name, string text)
    {
        f.Invoke((Action)(() => Get<Control>(f, name).Text = text));
    }

    // Kliknięcie "Zapisz"; zwraca, czy pokazał się komunikat o błędzie (zamykany jak przez użytkownika).
    static bool Save(Form f)
    {
        // BeginInvoke rather than Invoke: an error message opened by the click would block Invoke
        // until closed, and only the loop below closes it.
        f.BeginInvoke((Action)(() => Get<Button>(f, "bConfigSave").PerformClick()));
        // Polls 20 times, 100 ms apart, so about 2 seconds without a message counts as a
        // successful save.
        for (int i = 0; i < 20; i++)
        {
            Thread.Sleep(100);
            Form msg = null;
            try { msg = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && !(x is AboutForm)); } catch (InvalidOperationException) { }
            if (msg != null)
            {
                msg.Invoke((Action)(() => msg.Close()));
                Thread.Sleep(200);
                return true;
            }
        }
        return false;
    }

    [Fact]
    public void ProxyAndLogSettingsAreCheckedSavedAndShownAgain()
    {
        Config.UseProxy = false; Config.DeleteLogsDays = 0;
        AboutForm f = Open();
        f.Invoke((Action)(() => { Get<CheckBox>(f, "cbUseProxy").Checked = true; Get<CheckBox>(f, "cbDeleteLogs").Checked = true; Get<NumericUpDown>(f, "nudDays").Value = 5; }));
        Set(f, "tProxyAddr", "ftp://127.0.0.1");
        // The ftp address is rejected.
        Assert.True(Save(f));
        Set(f, "tProxyAddr", "http://127.0.0.1");
        Set(f, "tProxyPort", "port");
        // A non-numeric port is rejected.
        Assert.True(Save(f));
        Set(f, "tProxyPort", "3128");
        Set(f, "tProxyUser", "");
        Set(f, "tProxyPass", "tajne");
        Assert.True(Save(f));
        // A password without a user is rejected, and UseProxy is still false, so a failed save
        // changes no setting.
        Assert.False(Config.UseProxy);
        Set(f, "tProxyUser", "jan");
        Assert.False(Save(f));
        f.Invoke((Action)(() => f.Close()));

        // Simulates the next program start by reloading Config from the saved file.
        typeof(Config).TypeInitializer.Invoke(null, null); // następny start programu
        Assert.True(Config.UseProxy);
        Assert.Equal("http://127.0.0.1", Config.ProxyAddr);
        Assert.Equal(5, Config.DeleteLogsDays);
        f = Open();
        f.Invoke((Action)(() =>
        {
            Assert.True(Get<CheckBox>(f, "cbUseProxy").Checked);
            Assert.Equal("http://127.0.0.1", Get<TextBox>(f, "tProxyAddr").Text);
            Assert.Equal("3128", Get<TextBox>(f, "tProxyPort").Text);
            Assert.Equal("jan", Get<TextBox>(f, "tProxyUser").Text);
            Assert.Equal("tajne", Get<TextBox>(f, "tProxyPass").Text);
            Assert.Equal(5, Get<NumericUpDown>(f, "nudDays").Value);
        }));
        f.Invoke((Action)(() => f.Close()));
        // Proxy and log deletion are switched off again for the other tests.
        Config.UseProxy = false; Config.DeleteLogsDays = 0;
        Assert.True(Config.Save());
    }
}
