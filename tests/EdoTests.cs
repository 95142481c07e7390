/*
 * Drives EdoProtocol against the local Platform fake. Five requests are written to a JSON file
 * that the fake serves, and the protocol runs to completion over a secure WebSocket. The answers
 * recorded under the edo key are then checked in request order.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DesktopCardService;
using Xunit;

public class EdoTests
{
    [Fact]
    public void EdoAnswersThePlatformOverAWebSocket()
    {
        string unused = Cards.Run;
        MainForm.mLog = new LogClass("edo");
        string requests = Cards.Run + "/platform/edo-requests.json";
        Directory.CreateDirectory(Cards.Run + "/platform");
        // The requests are a citizen-data read, a valid certificate type, an unknown type, a
        // missing type and an unknown command, matching answers 0 to 4 below.
        File.WriteAllText(requests, "[{\"command\":\"get_citizen_data\"},{\"command\":\"get_certificate\",\"certificate_type\":\"qualified\"},"
            + "{\"command\":\"get_certificate\",\"certificate_type\":\"x\"},{\"command\":\"get_certificate\"},{\"command\":\"other\"}]");
        // Answers already recorded are counted first, so only those from this run are compared.
        int before = Platform.Recorded("edo").Length;
        using (Platform web = new Platform(requests))
            Platform.RunTask(new EdoProtocol("wss://localhost:" + web.Port + "/edo", "edo", new CancellationTokenSource()));
        string[] answers = Platform.Recorded("edo").Skip(before).ToArray();
        Assert.Equal(5, answers.Length);
        Assert.Contains("\"pesel\":\"80010112345\"", answers[0]);
        Assert.Contains("\"surname\":\"KOWALSKI\"", answers[0]);
        Assert.Contains("\"subject\":\"JAN KOWALSKI qualified\"", answers[1]);
        Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(Cards.Run + "/ca/qualified.der")), answers[1]);
        Assert.Contains("has invalid value", answers[2]);
        Assert.Contains("missing", answers[3]);
        Assert.Contains("invalid_command", answers[4]);
    }
}
