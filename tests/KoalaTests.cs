/*
 * Runs the certificate-manager protocol one task at a time against the Platform fake, giving it
 * queued PIN answers, and checks the JSON results posted to sendResultTo URLs. The main test says
 * hello and generates six key pairs on the SoftHSM card, verifying each request with openssl. It
 * then stores the certificate the fake issues and opens the token directly to inspect it.
 * ProxyTests checks that Config proxy settings reach the HTTP client.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DesktopCardService;
using PKCS11Wrapper;
using Xunit;

public class KoalaTests
{

    static ServerInterface Koala(string json)
    {
        // The first argument is made unique per task from six hex digits of a new GUID.
        return new NqcertmgrProtocolParam("k" + Guid.NewGuid().ToString("N").Substring(0, 6), json, new CancellationTokenSource());
    }

    [Fact]
    public void KoalaGeneratesKeyPairsAndStoresTheIssuedCertificate()
    {
        string unused = Cards.Run;
        MainForm.mLog = new LogClass("koala");
        using (Platform web = new Platform())
        {
            Platform.RunTask(Koala("{\"command\":\"hello\",\"sendResultTo\":\"" + web.Url("/result/hello") + "\"}"));
            Assert.Equal("ok", Cards.Field(Platform.Recorded("hello").Last(), "status"));

            string[] algs = { "RSA2048", "RSA3072", "RSA4096", "EC_P256", "EC_P384", "EC_P521" };
            for (int i = 0; i < algs.Length; i++)
            {
                string task = "{\"command\":\"generate_key_pair\",\"key_alg\":\"" + algs[i] + "\",\"sendResultTo\":\"" + web.Url("/result/gen") + "\"}";
                // Only the first algorithm gets a refused PIN followed by the accepted one, so the
                // retry path runs once.
                if (i == 0) Platform.RunTask(Koala(task), "9999", "1111"); // zły PIN, potem dobry
                else Platform.RunTask(Koala(task), "1111");
                string reply = Platform.Recorded("gen").Last();
                Assert.Equal("ok", Cards.Field(reply, "status"));
                File.WriteAllBytes(Cards.Run + "/platform/csr.der", Convert.FromBase64String(Cards.Field(reply, "csr")));
                // openssl req -verify checks each request's self-signature with the public key it
                // carries.
                Assert.Equal(0, Cards.Sh("openssl", "req -inform DER -in \"" + Cards.Run + "/platform/csr.der\" -verify -noout"));
            }
            // The card id and model from the last generation are checked and then echoed in
            // store_certificate.
            string gen = Platform.Recorded("gen").Last();
            string cardId = Cards.Field(gen, "smartcard_id"), model = Cards.Field(gen, "smartcard_model");
            Assert.Equal("minevel_starcos3.5", model);

            Platform.RunTask(Koala("{\"command\":\"store_certificate\",\"smartcard_id\":\"" + cardId + "\",\"smartcard_model\":\"" + model
                + "\",\"certificate_url\":\"" + web.Url("/certificate") + "\",\"sendResultTo\":\"" + web.Url("/result/store") + "\"}"), "1111");
            Assert.Equal("ok", Cards.Field(Platform.Recorded("store").Last(), "status"));

            Pkcs11Wrapper p = Cards.Load("crypto3PKCS.dll");
            uint ses = Cards.Session(p, "Minevel S.A./cryptoMinevel3.5", null);
            uint[] certs;
            WK_ATTRIBUTE[] value;
            // Exactly one certificate object must be on the token after storing. This session has
            // no login.
            Assert.Equal(Pkcs11Const.CKR_OK, p.W_FindObjects(ses, new[] { new WK_ATTRIBUTE(Pkcs11Const.CKA_CLASS, Pkcs11Const.CKO_CERTIFICATE) }, out certs));
            Assert.Single(certs);
            Assert.Equal(Pkcs11Const.CKR_OK, p.W_GetAttributeValue(ses, certs[0], new[] { Pkcs11Const.CKA_VALUE }, out value));
            var stored = new System.Security.Cryptography.X509Certificates.X509Certificate2((byte[])value[0].value);
            // The stored certificate's simple name joins model and card id with a semicolon.
            Assert.Equal(model + ";" + cardId, stored.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false));
            Assert.StartsWith("CN=Test CA ", stored.Issuer);
            p.W_CloseSession(ses);

            // sendResultTo bez https: zadanie odrzucone, nic nie wysłane
            Platform.RunTask(Koala("{\"command\":\"hello\",\"sendResultTo\":\"http://localhost:" + web.Port + "/result/plain\"}"));
            // Nothing is recorded under plain because the plain http result URL is refused before
            // any request is sent.
            Assert.Empty(Platform.Recorded("plain"));
        }
    }
}

// Ustawienie proxy dociera do żądań HTTP koali.
public class ProxyTests
{
    [Fact]
    public void ProxySettingReachesKoalaRequests()
    {
        string unused = Cards.Run;
        MainForm.mLog = new LogClass("proxy");
        // A loopback listener on a free port acts as the proxy, and the thread keeps the first
        // line the client sends.
        System.Net.Sockets.TcpListener proxy = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        proxy.Start();
        string seen = null;
        Thread t = new Thread(() =>
        {
            using (var c = proxy.AcceptTcpClient())
                seen = new StreamReader(c.GetStream()).ReadLine();
        });
        t.Start();
        // Config is static and shared, so the finally block resets it even if the task throws.
        Config.UseProxy = true; Config.ProxyAddr = "http://127.0.0.1"; Config.ProxyPort = ((System.Net.IPEndPoint)proxy.LocalEndpoint).Port;
        try
        {
            // The result host uses the reserved .invalid name, so the only place the request can
            // arrive is the proxy.
            Platform.RunTask(new NqcertmgrProtocolParam("px", "{\"command\":\"hello\",\"sendResultTo\":\"https://platform.invalid:1/result/px\"}", new CancellationTokenSource()));
        }
        finally { Config.UseProxy = false; Config.ProxyAddr = ""; Config.ProxyPort = 0; }
        Assert.True(t.Join(10000));
        // For an https target the client first asks the proxy to tunnel with CONNECT host:port,
        // which is the single line read.
        Assert.Equal("CONNECT platform.invalid:1 HTTP/1.1", seen);
        proxy.Stop();
    }
}
