/*
 * Starts the program as a separate process with a fresh home folder and talks to it through its
 * socket. The signer test creates certificates with openssl and imports them into the Mono user
 * store under that home, so it sees only its own certificates. The eID test reads the SoftHSM
 * tokens prepared by Cards. ProgramTests supplies the port, start, connect and request helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DesktopCardService;
using Xunit;

// Zadania uruchamiane jak ze strony: program jako proces, żądania przez jego gniazdo.
public class JobTests
{
    static string NewHome()
    {
        // Each call makes a new GUID-named folder, so tests never share a certificate store.
        string home = Path.Combine(Path.GetTempPath(), "home" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        return home;
    }


    static int Sh(string home, string cmd)
    {
        // Runs cmd under bash with HOME set to the given folder, which is also the current
        // directory. Double quotes in cmd are escaped because the whole command sits inside one
        // quoted -c argument. home must not contain single quotes, since it is placed inside them.
        return Cards.Sh("bash", "-c \"HOME='" + home + "' && cd '" + home + "' && " + cmd.Replace("\"", "\\\"") + "\"");
    }

    // Osobisty magazyn Windows zastępuje magazyn Mono użytkownika: klucz z PKCS#12 (3DES, MAC SHA-1) i certyfikat.
    static void AddUserCertificate(string home, string name, bool qualified)
    {
        string ca = Cards.Run + "/ca/ca";
        // The chain creates a key and request and has the test CA sign it with a random 64-bit
        // serial. Only the qualified certificate gets the q.ext extension. It then exports a
        // PKCS#12 with 3DES and a SHA-1 MAC and imports key and certificate into My with certmgr.
        // && stops at the first failing command, whose non-zero exit fails the assert.
        Assert.Equal(0, Sh(home, "printf '1.3.6.1.5.5.7.1.3=DER:3006300406040400\\n' > q.ext"
            + " && openssl req -new -newkey rsa:2048 -nodes -keyout " + name + ".key -out " + name + ".csr -subj /CN=" + name
            + " && openssl x509 -req -in " + name + ".csr -CA " + ca + ".pem -CAkey " + ca + ".key -set_serial 0x$(openssl rand -hex 8) -days 30 "
            + (qualified ? "-extfile q.ext " : "") + "-out " + name + ".pem"
            + " && openssl x509 -in " + name + ".pem -outform DER -out " + name + ".cer"
            + " && openssl pkcs12 -export -in " + name + ".pem -inkey " + name + ".key -out " + name + ".pfx -passout pass:pw -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1"
            + " && certmgr -importKey -c -p pw My " + name + ".pfx && certmgr -add -c My " + name + ".cer"));
    }

    [Fact]
    public void SignerLocalListsCertificatesAndSignsHashes()
    {
        string home = NewHome();
        AddUserCertificate(home, "Zwykly", false);
        AddUserCertificate(home, "Kwalifikowany", true);
        int port = ProgramTests.FreePort();
        ProgramTests.Start("signer_local sig " + port, home);
        Socket s = ProgramTests.Connect(port);

        string all = ProgramTests.Ask(s, "{\"command\":\"get_certificate_list\",\"certificate_filter\":\"all\",\"key_present\":true}");
        Assert.Contains("\"subject\":\"Zwykly\"", all);
        Assert.Contains("\"subject\":\"Kwalifikowany\"", all);
        // The two certificates differ only in the extension file, so the qualified filter returns
        // just the one that has it.
        string q = ProgramTests.Ask(s, "{\"command\":\"get_certificate_list\",\"certificate_filter\":\"qualified\"}");
        Assert.Contains("Kwalifikowany", q);
        Assert.DoesNotContain("Zwykly", q);
        string nq = ProgramTests.Ask(s, "{\"command\":\"get_certificate_list\",\"certificate_filter\":\"non-qualified\"}");
        Assert.Contains("Zwykly", nq);
        Assert.DoesNotContain("Kwalifikowany", nq);
        Assert.StartsWith("{\"status\":\"invalid_parameter\"", ProgramTests.Ask(s, "{\"command\":\"get_certificate_list\",\"certificate_filter\":\"some\"}"));

        // The Base64 certificate from the qualified list is sent back unchanged to select the
        // signing key.
        string value = Cards.Field(q, "value");
        X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(value));
        RSA pub = (RSA)cert.PublicKey.Key;
        // Each pair gives the name the program expects in hash_type and the .NET algorithm used to
        // verify. SHA1 has no hyphen, while the SHA-2 names do.
        foreach (var alg in new[] { Tuple.Create("SHA1", HashAlgorithmName.SHA1), Tuple.Create("SHA-256", HashAlgorithmName.SHA256), Tuple.Create("SHA-384", HashAlgorithmName.SHA384), Tuple.Create("SHA-512", HashAlgorithmName.SHA512) })
        {
            HashAlgorithm h = (HashAlgorithm)CryptoConfig.CreateFromName(alg.Item2.Name);
            byte[] h1 = h.ComputeHash(new byte[] { 1 }), h2 = h.ComputeHash(new byte[] { 2 });
            string r = ProgramTests.Ask(s, "{\"command\":\"sign_hash\",\"certificate\":\"" + value + "\",\"hash_type\":\"" + alg.Item1
                + "\",\"hashes\":[\"" + Convert.ToBase64String(h1) + "\",\"" + Convert.ToBase64String(h2) + "\"]}");
            Assert.StartsWith("{\"status\":\"ok\"", r);
            // Signatures are cut out of the raw JSON text: each piece after a signature key is
            // read up to the next double quote. The asserts then assume they come in the same
            // order as the hashes.
            string[] sigs = r.Split(new[] { "\"signature\":\"" }, StringSplitOptions.None).Skip(1).Select(x => x.Substring(0, x.IndexOf('"'))).ToArray();
            Assert.Equal(2, sigs.Length);
            Assert.True(pub.VerifyHash(h1, Convert.FromBase64String(sigs[0]), alg.Item2, RSASignaturePadding.Pkcs1));
            Assert.True(pub.VerifyHash(h2, Convert.FromBase64String(sigs[1]), alg.Item2, RSASignaturePadding.Pkcs1));
        }
        string sha1 = Convert.ToBase64String(new byte[20]);
        // Twenty zero bytes have the size of a SHA-1 digest. Sent as SHA-256, they are refused,
        // and the error counts items from 1.
        Assert.Contains("item 1 has invalid value", ProgramTests.Ask(s, "{\"command\":\"sign_hash\",\"certificate\":\"" + value + "\",\"hash_type\":\"SHA-256\",\"hashes\":[\"" + sha1 + "\"]}"));
        // A certificate value that matches nothing yields only the certificate_not_found status.
        Assert.Equal("{\"status\":\"certificate_not_found\"}", ProgramTests.Ask(s, "{\"command\":\"sign_hash\",\"certificate\":\"AAAA\",\"hash_type\":\"SHA1\",\"hashes\":[\"" + sha1 + "\"]}"));
        s.Close();
    }

    [Fact]
    public void EdoLocalReadsCitizenDataAndCertificates()
    {
        string home = NewHome();
        int port = ProgramTests.FreePort();
        ProgramTests.Start("edo_local edo " + port, home);
        Socket s = ProgramTests.Connect(port);

        string data = ProgramTests.Ask(s, "{\"command\":\"get_citizen_data\"}");
        Assert.Equal("ok", Cards.Field(data, "status"));
        Assert.Equal("ABC123456", Cards.Field(data, "serial_number"));
        Assert.Equal("2030-12-31", Cards.Field(data, "valid_to"));
        Assert.Equal("M", Cards.Field(data, "sex"));
        Assert.Equal("80010112345", Cards.Field(data, "pesel"));
        Assert.Equal("KOWALSKI", Cards.Field(data, "surname"));
        Assert.Equal("JAN MARIA", Cards.Field(data, "name"));
        // DG1 and DG11 must equal, after Base64 decoding, the files written by the setup script.
        Assert.Equal(File.ReadAllBytes(Cards.Run + "/ca/dg1.bin"), Convert.FromBase64String(Cards.Field(data, "DG1")));
        Assert.Equal(File.ReadAllBytes(Cards.Run + "/ca/dg11.bin"), Convert.FromBase64String(Cards.Field(data, "DG11")));

        foreach (string type in new[] { "presence", "authentication", "authorization", "qualified" })
        {
            string c = ProgramTests.Ask(s, "{\"command\":\"get_certificate\",\"certificate_type\":\"" + type + "\"}");
            Assert.Equal("ok", Cards.Field(c, "status"));
            Assert.Equal(File.ReadAllBytes(Cards.Run + "/ca/" + type + ".der"), Convert.FromBase64String(Cards.Field(c, "value")));
            Assert.Equal("JAN KOWALSKI " + type, Cards.Field(c, "subject"));
        }
        Assert.Contains("has invalid value", ProgramTests.Ask(s, "{\"command\":\"get_certificate\",\"certificate_type\":\"other\"}"));
        Assert.Contains("missing", ProgramTests.Ask(s, "{\"command\":\"get_certificate\"}"));
        // The certificate is deleted from the shared token while the program keeps running, and
        // its next answer must be certificate_not_found. The deletion persists for later tests in
        // the same run, because setup runs only once.
        Assert.Equal(0, Cards.Sh("pkcs11-tool", "--module /usr/lib/softhsm/libsofthsm2.so --token-label \"e-ID authorization\" --login --pin 123456 --delete-object --type cert --label authorization"));
        Assert.Equal("certificate_not_found", Cards.Field(ProgramTests.Ask(s, "{\"command\":\"get_certificate\",\"certificate_type\":\"authorization\"}"), "status"));
        s.Close();
    }
}
