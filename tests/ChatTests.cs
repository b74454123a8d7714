/*
 * End-to-end tests that run the chat program inside a detached tmux server. The test types answers
 * to the program's prompts and reads the captured pane, while the test itself plays the remote
 * peer over loopback TCP. Session starts the program and answers the name, port, address and
 * peer-port prompts. Receive accepts one connection on port+1 and reads one JSON Content until the
 * program closes it. Send opens a connection to the program's own port and writes raw text. Each
 * test uses its own port pair and tmux socket name, and Dispose kills that server and stops the
 * listener.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

/// <summary>
/// Each test runs the real program (the Program.dll built beside the tests) in a detached tmux
/// pane as Ala, and plays the other peer, Bob, itself on loopback.
/// </summary>
public class ChatTests
{
    /// <summary>
    /// The shell echoes this after dotnet exits, so seeing it on screen means the program ended.
    /// </summary>
    const string Marker = "PROGRAM-ENDED";

    [Fact]
    public void Start_ListensShowsPromptAndAnnouncesItself()
    {
        // The session waits for "[info] Nasłuchuje na: 127.0.0.1:23110" and the prompt below it.
        using var ala = new Session(23110);
        var join = ala.Receive();
        // Comparing tuples checks all three fields in one assertion.
        Assert.Equal(("Ala", "dołączył/a do sesji", false), (join.Sender, join.Message, join.ByUser));
    }

    [Fact]
    public void JoinFromPeer_IsShownAndAnswered()
    {
        using var ala = new Session(23120);
        ala.Receive();
        ala.Send(Json("dołączył/a do sesji", false));
        ala.WaitFor("Użytkownik Bob dołączył/a do sesji");
        var reply = ala.Receive();
        Assert.Equal(("jest online! Przywitaj się :D", false), (reply.Message, reply.ByUser));
    }

    [Fact]
    public void Chat_MessageAfterPolishLineShowsWithoutKeyAndTypedLineGoesOut()
    {
        using var ala = new Session(23130);
        ala.Receive();
        ala.Send(Json("jest online! Przywitaj się :D", false));
        ala.WaitFor("Użytkownik Bob jest online! Przywitaj się :D");
        ala.Send(Json("czesc Ala", true));
        ala.WaitFor("Bob: czesc Ala");
        ala.Type("hej Bob");
        var sent = ala.Receive();
        Assert.Equal(("hej Bob", true), (sent.Message, sent.ByUser));
        ala.WaitFor("Ja: hej Bob");
    }

    [Fact]
    public void PortThatIsNotANumber_EndsTheProgramWithTheParseError()
    {
        using var ala = new Session(23140, portAnswer: "abc");
        // The expected text comes from the runtime's own FormatException message for the same
        // input. The newline then Marker checks that this message is the last thing printed before
        // exit.
        ala.WaitFor(Assert.Throws<FormatException>(() => int.Parse("abc")).Message + "\n" + Marker);
    }

    [Fact]
    public void TextThatIsNotJson_IsReportedAndTheNextMessageIsStillShown()
    {
        using var ala = new Session(23150);
        ala.Receive();
        ala.Send("to nie JSON");
        // ThrowsAny also accepts subclasses of JsonException, so this matches whatever exact type
        // the deserializer throws.
        ala.WaitFor(Assert.ThrowsAny<JsonException>(() => JsonSerializer.Deserialize<Content>("to nie JSON")).Message);
        ala.Send(Json("nadal tu", true));
        ala.WaitFor("Bob: nadal tu");
    }

    [Fact]
    public void TypedExit_SendsExitThenLeaveNoticeAndEndsTheProgram()
    {
        using var ala = new Session(23160);
        ala.Receive();
        ala.Type("!exit");
        Assert.Equal("!exit", ala.Receive().Message);
        Assert.Equal("opuścił/a sesję", ala.Receive().Message);
        ala.WaitFor(Marker);
    }

    [Fact]
    public void ExitFromPeer_ShowsTheEndNoticeOnceAndEndsAfterEnter()
    {
        using var ala = new Session(23170);
        ala.Receive();
        ala.Send(Json("!exit", false));
        ala.WaitFor("Użytkownik Bob zakończył sesję");
        // An empty line sends only Enter.
        ala.Type("");
        string screen = ala.WaitFor(Marker);
        // Splitting on the phrase and skipping the first piece leaves one piece per occurrence.
        // For example, "a zakończył sesję b" gives two pieces, then one, so Single demands exactly
        // one notice.
        Assert.Single(screen.Split("zakończył sesję").Skip(1));
        Assert.DoesNotContain("!exit", screen);
    }

    [Theory]
    [InlineData(23180, true)]
    [InlineData(23190, false)]
    public void FailedSend_IsReportedWhetherOrNotThePeerWasOnline(int port, bool peerWasOnline)
    {
        using var ala = new Session(port);
        ala.Receive();
        if (peerWasOnline)
        {
            ala.Send(Json("czesc", true));
            ala.WaitFor("Bob: czesc");
        }
        // With the listener stopped, the program's next connection to port+1 is refused, so its
        // send fails.
        ala.Peer.Stop();
        ala.Type("halo?");
        ala.WaitFor("[błąd] Nie udało się wysłać wiadomości");
    }

    static string Json(string message, bool byUser) =>
        JsonSerializer.Serialize(new Content { Sender = "Bob", Message = message, SentAt = DateTime.Now, ByUser = byUser });

    sealed class Session : IDisposable
    {
        readonly string socket;
        readonly int port;
        // Bob's port, the program's target: each connection carries one Content, ended by the close.
        public readonly TcpListener Peer;

        public Session(int port, string? portAnswer = null)
        {
            this.port = port;
            socket = "chat-test-" + port;
            Peer = new TcpListener(IPAddress.Loopback, port + 1);
            Peer.Start();
            string dll = Path.Combine(AppContext.BaseDirectory, "Program.dll");
            // -f /dev/null skips any user config, and the fixed 120x40 size keeps wrapping
            // predictable. The separate ";" argument chains set-option, and remain-on-exit keeps
            // the pane capturable after the program ends.
            Tmux("-f", "/dev/null", "new-session", "-d", "-x", "120", "-y", "40", $"dotnet {dll}; echo {Marker}",
                ";", "set-option", "remain-on-exit", "on");
            try
            {
                WaitFor("Jak się nazywasz?");
                Type("Ala");
                WaitFor("Wybierz port");
                Type(portAnswer ?? port.ToString());
                // With a custom port answer the program is expected to fail, so the remaining
                // prompts are not answered.
                if (portAnswer != null) return;
                WaitFor("adres IP");
                Type("127.0.0.1");
                WaitFor("port odbiorcy");
                Type((port + 1).ToString());
                WaitFor($"[info] Nasłuchuje na: 127.0.0.1:{port}\n> ");
            }
            catch
            {
                // A throwing constructor returns no object to the test's using, so Dispose must
                // run here or the tmux server and listener would stay alive.
                Dispose();
                throw;
            }
        }

        public void Type(string line)
        {
            // -l sends the text literally, so words are not read as key names.
            if (line != "") Tmux("send-keys", "-l", line);
            Tmux("send-keys", "Enter");
        }

        public string WaitFor(string text)
        {
            var clock = Stopwatch.StartNew();
            string screen;
            // -p prints the pane to stdout and -J joins wrapped lines, so long text still matches.
            // Polling runs every 100 ms for up to 20 s, then fails showing the screen.
            while (!(screen = Tmux("capture-pane", "-p", "-J")).Contains(text))
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(20)) Assert.Fail($"'{text}' not shown on:\n{screen}");
                Thread.Sleep(100);
            }
            return screen;
        }

        public Content Receive()
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using TcpClient client = Peer.AcceptTcpClientAsync(timeout.Token).AsTask().Result;
            return JsonSerializer.Deserialize<Content>(new StreamReader(client.GetStream(), Encoding.UTF8).ReadToEnd())!;
        }

        public void Send(string text)
        {
            // Each call uses a new connection; disposing it closes the stream, which marks the end
            // of the message.
            using var client = new TcpClient("127.0.0.1", port);
            client.GetStream().Write(Encoding.UTF8.GetBytes(text));
        }

        string Tmux(params string[] args)
        {
            var start = new ProcessStartInfo("tmux") { RedirectStandardOutput = true };
            start.ArgumentList.Add("-L");
            start.ArgumentList.Add(socket);
            foreach (string arg in args) start.ArgumentList.Add(arg);
            using var tmux = Process.Start(start)!;
            // Standard output is read fully before waiting, so a full pipe cannot block tmux.
            string output = tmux.StandardOutput.ReadToEnd();
            tmux.WaitForExit();
            return output;
        }

        public void Dispose()
        {
            // Killing the server also ends the program running in its pane.
            Tmux("kill-server");
            Peer.Stop();
        }
    }
}
