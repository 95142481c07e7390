/*
 * Checks the program's JSON helpers, the masking of secrets in task logs, saving and reloading of
 * settings, and a full signer_local task run as a separate mono process. JsonTests feeds JSONlib
 * valid and malformed text. ProgramTests also holds helpers that other test classes use: FreePort
 * picks a port, Start launches the executable with its own HOME and SOFTHSM2_CONF, Connect retries
 * until the task listens, and Ask sends one request and reads one reply.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DesktopCardService;
using Xunit;

public class JsonTests
{
    [Fact]
    public void TablesOfObjectsAndArrays()
    {
        // Surrounding whitespace is ignored, and a single object gives a one-element table.
        Assert.Equal(new[] { "{\"command\":\"a\"}" }, JSONlib.getJsonStringTable(" {\"command\":\"a\"} "));
        // The nested array and the ']' inside a string must not end an element early.
        string[] t = JSONlib.getJsonStringTable("[{\"a\":[1,{\"b\":null}]}, {\"c\":\"]\"}]");
        Assert.Equal(new[] { "{\"a\":[1,{\"b\":null}]}", "{\"c\":\"]\"}" }, t);
        Assert.Empty(JSONlib.getJsonStringTable("[]"));
        // Each must throw a FormatException type: empty, unclosed object, missing value, missing
        // colon, trailing comma, unclosed array, trailing text, bare string, bad literal,
        // unterminated string.
        foreach (string bad in new[] { "", "{", "{\"a\":}", "{\"a\" 1}", "{\"a\":1,}", "[{}", "{} x", "\"a\"", "{\"a\":tru}", "{\"a\":\"x}" })
            Assert.ThrowsAny<FormatException>(() => JSONlib.getJsonStringTable(bad));
    }

    [Fact]
    public void FieldsByNameAndType()
    {
        string json = "{\"command\":\"sign_hash\", \"t\" : \"a\\\"b\\\\c\\u0105\\n\", \"key_present\":true, \"n\":5, \"hashes\":[\"x\", \"y\"], \"empty\":[]}";
        string s; bool b; string[] a;
        Assert.True(JSONlib.getJsonStringValue(json, "t", out s));
        Assert.Equal("a\"b\\cą\n", s);
        // The value is a number, so the result is false and s is set to null.
        Assert.False(JSONlib.getJsonStringValue(json, "n", out s));
        Assert.Null(s);
        Assert.False(JSONlib.getJsonStringValue(json, "missing", out s));
        // Only keys are matched: a string value equal to the searched name is not taken for the
        // key.
        Assert.False(JSONlib.getJsonStringValue("{\"x\":\"sign_hash\",\"command\":1}", "sign_hash", out s));
        Assert.True(JSONlib.getJsonBoolValue(json, "key_present", out b));
        Assert.True(b);
        Assert.False(JSONlib.getJsonBoolValue(json, "command", out b));
        Assert.True(JSONlib.getJsonStringArray(json, "hashes", out a));
        Assert.Equal(new[] { "x", "y" }, a);
        Assert.True(JSONlib.getJsonStringArray(json, "empty", out a));
        Assert.Empty(a);
        // An array holding a non-string gives false, while a badly separated array throws.
        Assert.False(JSONlib.getJsonStringArray("{\"hashes\":[1]}", "hashes", out a));
        Assert.False(JSONlib.getJsonStringArray(json, "command", out a));
        Assert.ThrowsAny<FormatException>(() => JSONlib.getJsonStringArray("{\"hashes\":[\"x\" \"y\"]}", "hashes", out a));
        // w linii logu pole znajdowane jest w dowolnym miejscu tekstu
        Assert.True(JSONlib.getJsonStringValue("received:[{\"puk\":\"1234\"}]", "puk", out s));
        Assert.Equal("1234", s);
        // A value cut off before its closing quote gives false.
        Assert.False(JSONlib.getJsonStringValue("received:{\"puk\":\"12", "puk", out s));
        string enc = "a\"b\\c\n\u0001ą";
        // encodeJsonString output must decode back to the same text, control character and
        // non-ASCII letter included.
        Assert.True(JSONlib.getJsonStringValue("{\"v\":\"" + JSONlib.encodeJsonString(enc) + "\"}", "v", out s));
        Assert.Equal(enc, s);
    }
}

public class ProgramTests
{
    [Fact]
    public void SecretFieldIsHiddenInTheTaskLog()
    {
        // A GUID in the task name makes the log file name unique, so GetFiles finds only this
        // run's file.
        string task = "log" + Guid.NewGuid().ToString("N");
        LogClass log = new LogClass(task);
        log.Log(true, "received:{\"command\":\"x\",\"puk\":\"87651234\",\"card\":\"77\"}");
        log.Log(false, "ticks", 5);
        string file = Directory.GetFiles(LogClass.GetLogsFolder(), "*" + task + "_log.txt")[0];
        string text = File.ReadAllText(file);
        // The puk value is replaced by *** while other fields such as card stay readable.
        Assert.Contains("\"puk\":\"***\"", text);
        Assert.Contains("ticks;[", text);
        Assert.DoesNotContain("87651234", text);
        Assert.Contains("\"card\":\"77\"", text);
    }

    [Fact]
    public void ConfigIsSavedAndReadBack()
    {
        Config.UseProxy = true; Config.ProxyAddr = "http://127.0.0.1"; Config.ProxyPort = 3128;
        // "p=ss" checks that an '=' inside a value survives the name=value lines of the config
        // file.
        Config.ProxyUser = "jan"; Config.ProxyPass = "p=ss"; Config.DeleteLogsDays = 9; Config.LangID = 1;
        Assert.True(Config.Save());
        Config.ProxyPass = ""; Config.DeleteLogsDays = 0;
        // Rerunning the static constructor reloads Config from disk, as at the next program start,
        // so the values cleared after Save must come back.
        typeof(Config).TypeInitializer.Invoke(null, null);
        Assert.True(Config.UseProxy);
        Assert.Equal("http://127.0.0.1", Config.ProxyAddr);
        Assert.Equal(3128, Config.ProxyPort);
        Assert.Equal("p=ss", Config.ProxyPass);
        Assert.Equal(9, Config.DeleteLogsDays);
        Assert.Equal(1, Config.LangID);
        // Config is static and shared by all tests, so the defaults are saved back.
        Config.UseProxy = false; Config.DeleteLogsDays = 0; Config.LangID = 0;
        Assert.True(Config.Save());
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose a free port, which is read back and released.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static Process Start(string args, string home)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopCardService.exe");
        ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, WorkingDirectory = Cards.Run };
        // HOME points to the test's own folder, so the program's config and log folders are
        // created under it.
        si.EnvironmentVariables["HOME"] = home;
        si.EnvironmentVariables["SOFTHSM2_CONF"] = Cards.Run + "/softhsm2.conf";
        return Process.Start(si);
    }

    public static Socket Connect(int port)
    {
        // Retries until the task listens: up to 102 attempts about 100 ms apart, roughly 10
        // seconds, then the last SocketException is thrown.
        for (int i = 0; ; i++)
        {
            try
            {
                Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                s.Connect(IPAddress.Loopback, port);
                return s;
            }
            catch (SocketException)
            {
                if (i > 100) throw;
                System.Threading.Thread.Sleep(100);
            }
        }
    }

    public static string Ask(Socket s, string request)
    {
        s.Send(Encoding.UTF8.GetBytes(request));
        byte[] buf = new byte[65536];
        // One Receive is taken as the whole reply, so a reply must arrive in a single read of at
        // most 65536 bytes.
        int n = s.Receive(buf);
        return Encoding.UTF8.GetString(buf, 0, n);
    }

    // Zadanie jako proces; przy starcie usuwane są logi starsze niż DeleteLogsDays, w logu zadania sekrety są ukryte.
    [Fact]
    public void SignerLocalTaskAnswersOverItsSocketAndLogs()
    {
        string home = Path.Combine(Path.GetTempPath(), "home" + Guid.NewGuid().ToString("N"));
        string logs = Path.Combine(home, "MinevelServiceLog"), conf = Path.Combine(home, ".config", "MinevelService");
        Directory.CreateDirectory(logs);
        Directory.CreateDirectory(conf);
        File.WriteAllText(Path.Combine(conf, "config.txt"), "DeleteLogsDays=3\n");
        // With DeleteLogsDays=3, a log dated 4 days ago must be removed at start and one dated 3
        // days ago kept.
        string old = DateTime.Today.AddDays(-4).ToString("yyyy_MM_dd"), kept = DateTime.Today.AddDays(-3).ToString("yyyy_MM_dd");
        File.WriteAllText(Path.Combine(logs, "CSS_" + old + "_a_log.txt"), "");
        File.WriteAllText(Path.Combine(logs, "CSS_" + kept + "_b_log.txt"), "");
        int port = FreePort();
        Process p = Start("signer_local t1 " + port, home);
        Socket s = Connect(port);
        // The value of "key" is the secret that must not appear in the log.
        Assert.StartsWith("{\"status\":\"ok\"", Ask(s, "{\"command\":\"get_certificate_list\",\"certificate_filter\":\"all\",\"key\":\"Tajny-Klucz-1\"}"));
        Assert.Contains("invalid_command", Ask(s, "{\"command\":\"nothing\"}"));
        // Closing the socket ends the task, and the process must exit within 20 seconds.
        s.Close();
        Assert.True(p.WaitForExit(20000));
        Assert.False(File.Exists(Path.Combine(logs, "CSS_" + old + "_a_log.txt")));
        Assert.True(File.Exists(Path.Combine(logs, "CSS_" + kept + "_b_log.txt")));
        // Exactly one log file must exist for task t1.
        string log = File.ReadAllText(Directory.GetFiles(logs, "CSS_*_t1_log.txt").Single());
        Assert.Contains("\"key\":\"***\"", log);
        Assert.DoesNotContain("Tajny-Klucz-1", log);
    }
}
