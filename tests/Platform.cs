/*
 * Starts the Python platform server from the test tree as a child process on a free loopback port,
 * and answers the program's PIN dialogs from a background thread as a user would. The constructor
 * waits for the server's first output line. Recorded reads the lines the server writes under
 * Cards.Run for one name. RunTask runs a protocol object through ThreadClass while typing the
 * given PINs, then checks that every one was used.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DesktopCardService;
using Xunit;

// Serwer platformy zastępczej (stubs/platform/server.py) i okna PIN obsługiwane jak przez użytkownika.
sealed class Platform : IDisposable
{
    public readonly int Port = ProgramTests.FreePort();
    readonly Process server;

    public Platform(string edoRequests = null)
    {
        ProcessStartInfo si = new ProcessStartInfo("python3", "\"" + Cards.Root + "/stubs/platform/server.py\" \"" + Cards.Run + "\" " + Port + (edoRequests == null ? "" : " \"" + edoRequests + "\""))
        { UseShellExecute = false, RedirectStandardOutput = true };
        server = Process.Start(si);
        // Blocks until the server prints its first line, so requests sent after construction find
        // it listening.
        Assert.StartsWith("platform stand-in", server.StandardOutput.ReadLine());
    }

    public string Url(string path) { return "https://localhost:" + Port + path; }

    // Linie zapisane przez serwer dla danej nazwy (/result/<name> albo edo).
    public static string[] Recorded(string name)
    {
        string f = Cards.Run + "/platform/" + name + ".json";
        // A missing file means nothing was recorded and gives an empty array, not an error.
        return File.Exists(f) ? File.ReadAllLines(f) : new string[0];
    }

    public void Dispose()
    {
        // Kill throws if the process has already ended; the exception is swallowed so Dispose
        // never fails.
        try { server.Kill(); } catch { }
    }

    // Zadanie tak, jak łączy je program: ThreadClass nad klasą protokołu; pin[i] wpisywany w i-te okno PIN.
    public static void RunTask(ServerInterface task, params string[] pins)
    {
        // typed and done are shared by the task, the user thread and the final checks.
        int typed = 0;
        bool done = false;
        Thread user = new Thread(() =>
        {
            while (!done)
            {
                Thread.Sleep(200);
                Form f = null;
                try
                {
                    Form[] open = Application.OpenForms.Cast<Form>().Where(x => x.Visible).ToArray();
                    // PIN dialogs are chosen last, so any other visible form, such as an error
                    // message after a wrong PIN, is closed first.
                    f = open.FirstOrDefault(x => !(x is GenerateForm || x is StoreCertForm)) ?? open.FirstOrDefault();
                }
                catch (InvalidOperationException) { continue; }
                if (f == null) continue;
                f.Invoke((Action)(() =>
                {
                    if (f is GenerateForm || f is StoreCertForm)
                    {
                        // Dialogs beyond the given pins are cancelled without counting, so the
                        // final check catches only a task that asked fewer times than there are
                        // pins.
                        if (typed >= pins.Length) { Click(f, "bCancel"); return; }
                        f.Controls.Find("tPin", true)[0].Text = pins[typed++];
                        Click(f, "bOk");
                    }
                    else
                        f.Close(); // okno komunikatu (zły PIN)
                }));
            }
        });
        user.Start();
        Thread run = new Thread(() => new ThreadClass(task).Run());
        run.Start();
        // The task gets up to 300000 ms (5 minutes).
        bool finished = run.Join(300000);
        // done is set before the assert so the user thread stops even when the task timed out.
        done = true;
        Assert.True(finished);
        user.Join();
        Assert.Equal(pins.Length, typed);
    }

    static void Click(Form f, string name)
    {
        ((Button)f.Controls.Find(name, true)[0]).PerformClick();
    }
}
