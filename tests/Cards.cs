/*
 * Shared fixture for the card tests. The first read of Run executes the setup script once per test
 * run, points SoftHSM at its config file and makes the run folder the working directory, so every
 * helper touches Run before loading a PKCS#11 library. Parallelization is off for the whole
 * assembly because this process-wide state and the tokens are shared. The helpers then load a
 * library, find a slot by token label and open a session.
 */
using System;
using System.Diagnostics;
using System.IO;
using PKCS11Wrapper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Karty zastępcze: skrypt stubs/pkcs11-card/setup.sh raz na przebieg, katalog run/ jako katalog roboczy.
static class Cards
{
    /// <summary>
    /// Lazy runs Setup once and thread-safely. If Setup throws, Lazy caches the exception and every
    /// later read of Run rethrows it.
    /// </summary>
    static readonly Lazy<string> run = new Lazy<string>(Setup);
    public static string Root;
    public static string Run { get { return run.Value; } }

    static string Setup()
    {
        Root = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(Root, "stubs"))) Root = Path.GetDirectoryName(Root);
        string dir = Path.Combine(Root, "run");
        Assert.Equal(0, Sh("bash", "\"" + Root + "/stubs/pkcs11-card/setup.sh\" \"" + dir + "\""));
        Environment.SetEnvironmentVariable("SOFTHSM2_CONF", dir + "/softhsm2.conf");
        Directory.SetCurrentDirectory(dir);
        return dir;
    }

    // Pole tekstowe odpowiedzi JSON, które musi w niej być.
    public static string Field(string json, string key)
    {
        string v;
        Assert.True(DesktopCardService.JSONlib.getJsonStringValue(json, key, out v), key + " in " + json);
        return v;
    }

    public static int Sh(string file, string args)
    {
        ProcessStartInfo si = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
        Process p = Process.Start(si);
        // The child's output is drained before WaitForExit so that a child writing a lot cannot
        // block on a full pipe.
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }

    public static Pkcs11Wrapper Load(string name)
    {
        // Reading Run forces the one-time setup, so SOFTHSM2_CONF is already set when the library
        // initializes.
        string unused = Run;
        Pkcs11Wrapper p = new Pkcs11Wrapper(name);
        Assert.Equal(Pkcs11Const.CKR_OK, p.LoadPKCS11(name));
        Assert.Equal(Pkcs11Const.CKR_OK, p.W_Initialize(0));
        return p;
    }

    public static uint Slot(Pkcs11Wrapper p, string label)
    {
        uint[] slots;
        Assert.Equal(Pkcs11Const.CKR_OK, p.W_GetSlotList(true, out slots));
        foreach (uint s in slots)
        {
            WK_TOKEN_INFO ti = new WK_TOKEN_INFO();
            // Slots whose token info fails are skipped, and the first token whose label matches
            // exactly is returned.
            if (p.W_GetTokenInfo(s, ref ti) == Pkcs11Const.CKR_OK && ti.label == label) return s;
        }
        throw new Exception("no token " + label);
    }

    public static uint Session(Pkcs11Wrapper p, string label, string pin)
    {
        uint ses = 0;
        // Sessions left on that slot are closed first, so a test starts without an earlier login.
        // A null pin gives a session without login.
        p.W_CloseAllSessions(Slot(p, label));
        Assert.Equal(Pkcs11Const.CKR_OK, p.W_OpenSession(Slot(p, label), Pkcs11Const.CKF_SERIAL_SESSION | Pkcs11Const.CKF_RW_SESSION, ref ses));
        if (pin != null) Assert.Equal(Pkcs11Const.CKR_OK, p.W_Login(ses, Pkcs11Const.CKU_USER, pin));
        return ses;
    }
}
