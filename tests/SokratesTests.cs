/*
 * Runs the sokrates_local protocol on a thread through ThreadClass and sends it JSON commands over
 * a loopback socket. It covers reader and card listing, RSA and EC key generation, issuing a
 * certificate with openssl and storing it, deletion, PIN and PUK changes, and parameter errors.
 * Every request names the card by the number taken from the list_cards reply. The PIN and PUK are
 * changed and then set back with set_puk_pin, so later runs start with the same codes. Finally the
 * task log is checked for leaked codes.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using DesktopCardService;
using Xunit;

// Zarządzanie kartą Certum: zadanie sokrates_local przez ThreadClass, żądania przez gniazdo.
public class SokratesTests
{

    [Fact]
    public void CertumCardIsManagedOverTheLocalSocket()
    {
        string unused = Cards.Run;
        MainForm.mLog = new LogClass("sokrates");
        int port = ProgramTests.FreePort();
        // The token source is never cancelled; the task is expected to end within 20 seconds after
        // the socket closes.
        Thread task = new Thread(() => new ThreadClass(new SokratesProtocolLocal(port, "sokrates", new CancellationTokenSource())).Run());
        task.Start();
        Socket s = ProgramTests.Connect(port);
        Func<string, string> ask = r => ProgramTests.Ask(s, r);

        Assert.Contains("\"card_present\":true", ask("{\"command\":\"list_readers\"}"));
        string cards = ask("{\"command\":\"list_cards\"}");
        int at = cards.IndexOf("\"model\":\"cryptoCertum 3.5\"");
        Assert.True(at > 0, cards);
        // The search starts at the matching model, so the first "number" found belongs to this
        // card and not to one listed earlier.
        string card = Cards.Field(cards.Substring(at), "number");
        string c = "\"card\":\"" + card + "\"";

        // The wrong PIN reply reports the remaining tries as pin_counter.
        Assert.Equal("{\"status\":\"pin_incorrect\",\"pin_counter\":6}", ask("{\"command\":\"generate_key_pair\"," + c + ",\"pin\":\"0000\",\"key_type\":\"RSA\",\"key_param\":\"2048\"}"));
        string gen = ask("{\"command\":\"generate_key_pair\"," + c + ",\"pin\":\"2222\",\"key_type\":\"RSA\",\"key_param\":\"2048\"}");
        Assert.Equal("ok", Cards.Field(gen, "status"));
        string key = Cards.Field(gen, "value");
        Assert.Contains(key, ask("{\"command\":\"list_keys\"," + c + "}"));

        // certyfikat testowego CA dla wygenerowanego klucza
        File.WriteAllBytes(Cards.Run + "/ca/certum.pub", Convert.FromBase64String(key));
        File.WriteAllText(Cards.Run + "/ca/certum.ext", "keyUsage=critical,digitalSignature,nonRepudiation\n");
        // openssl issues a certificate for the card's key, signed by the test CA under Cards.Run,
        // valid 30 days, with the key usage from the extension file.
        Assert.Equal(0, Cards.Sh("openssl", "x509 -new -subj \"/CN=Jan Certum/serialNumber=PNOPL-80010112345\" -force_pubkey \"" + Cards.Run + "/ca/certum.pub\" -CA \"" + Cards.Run
            + "/ca/ca.pem\" -CAkey \"" + Cards.Run + "/ca/ca.key\" -days 30 -extfile \"" + Cards.Run + "/ca/certum.ext\" -outform DER -out \"" + Cards.Run + "/ca/certum.der\""));
        string cert = Convert.ToBase64String(File.ReadAllBytes(Cards.Run + "/ca/certum.der"));
        Assert.Equal("ok", Cards.Field(ask("{\"command\":\"store_certificate\"," + c + ",\"pin\":\"2222\",\"certificate\":\"" + cert + "\"}"), "status"));
        string list = ask("{\"command\":\"list_certificates\"," + c + "}");
        Assert.Equal("Jan Certum", Cards.Field(list, "subject"));
        Assert.Equal("PNOPL-80010112345", Cards.Field(list, "subject_serial_number"));
        Assert.StartsWith("Test CA ", Cards.Field(list, "issuer"));
        // key_value ties the stored certificate to the generated key.
        Assert.Equal(key, Cards.Field(list, "key_value"));
        Assert.Equal(cert, Cards.Field(list, "value"));
        // With delete_keys set, the key pair goes along with the certificate, so list_keys no
        // longer shows it and the certificate list is empty.
        Assert.Contains("\"keys_deleted\":true", ask("{\"command\":\"delete_certificate\"," + c + ",\"pin\":\"2222\",\"certificate\":\"" + cert + "\",\"delete_keys\":true}"));
        Assert.DoesNotContain(key, ask("{\"command\":\"list_keys\"," + c + "}"));
        Assert.Equal("{\"status\":\"ok\",\"result\":[]}", ask("{\"command\":\"list_certificates\"," + c + "}"));

        string ec = ask("{\"command\":\"generate_key_pair\"," + c + ",\"pin\":\"2222\",\"key_type\":\"EC\",\"key_param\":\"P-384\"}");
        Assert.Equal("P-384", Cards.Field(ec, "param"));
        // No certificate was stored for the EC key, so certificates_deleted is false; deleting the
        // same key again gives object_not_found.
        Assert.StartsWith("{\"status\":\"ok\",\"certificates_deleted\":false", ask("{\"command\":\"delete_key_pair\"," + c + ",\"pin\":\"2222\",\"key\":\"" + Cards.Field(ec, "value") + "\"}"));
        Assert.Equal("object_not_found", Cards.Field(ask("{\"command\":\"delete_key_pair\"," + c + ",\"pin\":\"2222\",\"key\":\"" + Cards.Field(ec, "value") + "\"}"), "status"));

        Assert.Equal("ok", Cards.Field(ask("{\"command\":\"change_pin\"," + c + ",\"old_pin\":\"2222\",\"new_pin\":\"3333\"}"), "status"));
        // The old PIN no longer works after the change.
        Assert.Equal("pin_incorrect", Cards.Field(ask("{\"command\":\"change_pin\"," + c + ",\"old_pin\":\"2222\",\"new_pin\":\"4444\"}"), "status"));
        Assert.Equal("ok", Cards.Field(ask("{\"command\":\"change_puk\"," + c + ",\"old_puk\":\"12345678\",\"new_puk\":\"11223344\"}"), "status"));
        // The old PUK is refused after change_puk, while the new one resets the PIN.
        Assert.Equal("puk_incorrect", Cards.Field(ask("{\"command\":\"reset_pin\"," + c + ",\"puk\":\"12345678\",\"new_pin\":\"5555\"}"), "status"));
        Assert.Equal("ok", Cards.Field(ask("{\"command\":\"reset_pin\"," + c + ",\"puk\":\"11223344\",\"new_pin\":\"5555\"}"), "status"));
        // Sets the PUK and PIN back to their starting values, so the list_keys call below and
        // later runs use the original codes.
        Assert.Equal("ok", Cards.Field(ask("{\"command\":\"set_puk_pin\"," + c + ",\"puk\":\"11223344\",\"new_puk\":\"12345678\",\"new_pin\":\"2222\"}"), "status"));
        Assert.Equal("ok", Cards.Field(ask("{\"command\":\"list_keys\"," + c + "}"), "status"));

        // A missing parameter is named in the comment text of the reply.
        Assert.Equal("{\"status\":\"invalid_parameter\",\"comment\":\"parameter 'pin' missing\"}", ask("{\"command\":\"store_certificate\"," + c + ",\"certificate\":\"AA==\"}"));
        Assert.Contains("'key_param' has invalid value", ask("{\"command\":\"generate_key_pair\"," + c + ",\"pin\":\"2222\",\"key_type\":\"RSA\",\"key_param\":\"big\"}"));
        Assert.Equal("card_not_found", Cards.Field(ask("{\"command\":\"list_keys\",\"card\":\"none\"}"), "status"));
        Assert.Equal("{\"status\":\"invalid_command\"}", ask("{\"command\":\"format_card\"}"));
        s.Close();
        Assert.True(task.Join(20000));
        string log = File.ReadAllText(Directory.GetFiles(LogClass.GetLogsFolder(), "CSS_*_sokrates_log.txt")[0]);
        // The log must show neither the new PUK nor the PIN field in clear.
        Assert.DoesNotContain("11223344", log);
        Assert.DoesNotContain("\"pin\":\"2222\"", log);
    }
}
