using System;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Text.Json;

/* 
Peer - Klasa Peer służy do tworzenia pojedynczego węzła sieci P2P. 
Uruchamia równolegle dwa zadania Task: StartListening i StartChat, odpowiedzialne za obsługę połączeń, tworzenie klientów i wysyłanie wiadomości na podstawie inputów użytkownika.

Poszczególne oznaczenia
+ Hostowanie (nasłuchiwanieportu).
- Wysyłanie (tworzenie TCPClient i łączenie się z Portem).
*/

public class Peer
{
    #region Deklaracja oraz alokacja danych obiektu
    /// <summary>
    /// Bound to IPAddress.Any, so it accepts connections on every interface, although the log line
    /// and IpAddress below always show the loopback form.
    /// </summary>
    private readonly TcpListener _listener;
    private string _targetIp = "";
    private int _targetPort = 0;
    private int _port = 0;
    private string _name = "";
    private bool running = true;
    private bool hasConnected = false;
    private bool userOnline = false;
    // Konstruktor Peer - Konstruktor tworzący obiekt peer wiązący się z konkretnym portem, celem (IP i Port) oraz nazwą użytkownika, która będzie widoczna dla innych.
    public Peer(int port, string targetIp, int targetPort, string name)
    {
        // The port must be 0..65535, or the TcpListener constructor throws. With 0 the OS picks a
        // port, but _port stays 0 in printed text.
        _listener = new TcpListener(IPAddress.Any, port);
        _port = port;
        _targetIp = targetIp;
        _targetPort = targetPort;
        _name = name;
    }
    #endregion

    // Start() - Metoda startująca dwa niezależne wątki Task. Jeden odpowiedzialny jest za nasłuchiwanie portu a drugi za bezpośrednie interakcje z użytkownikiem poprzez core chatu.
    public async Task Start()
    {
        // Deklaracja nowych wątków
        Task listen = StartListening();
        Task chat = StartChat();

        // Dwie metody wykonują się asynchronicznie i paralentnie do siebie bez blokowania procesu.
        await Task.WhenAll([listen, chat]);
    }

    #region Listen Core
    // StartListening() - Metoda asynchroniczna używana przez wątek listen. Odpowiedzialna za tworzenie asynchronicznych Tasków oraz akceptowania wszystkich połączeń TCP uruchamiając core i wysyłając powiadomienie o tym fakcie do użytkownika przez konsole.
    private async Task StartListening()
    {
        _listener.Start();
        Console.WriteLine($"[info] Nasłuchuje na: 127.0.0.1:{_port}");

        // StartChat stops the listener when the chat ends, which ends a waiting accept.
        while (running)
        {
            try
            {
                TcpClient client = await _listener.AcceptTcpClientAsync();
                // Each connection runs on its own task, so a slow sender does not hold up further
                // accepts. Errors are caught inside HandleClient.
                _ = Task.Run(() => HandleClient(client));
            }
            catch (Exception e)
            // Obsługa błędu dla nieoczekiwanych problemów przy próbie nasłuchiwania określonego portu.
            {
                if (running) Console.WriteLine("[błąd] Wystąpił nieoczekiwany błąd przy nasłuchiwaniu: "+e.Message);
            }
        }
    }
    // HanldeClient() - Metoda używana do deserializacji otrzymanych wiadomości w postaci JSONa i wykorzystaniu ich w celach prezentacji do kontekstu Content.
    private async Task HandleClient(TcpClient client)
    {
        try
        {
            using NetworkStream stream = client.GetStream();
            using StreamReader reader = new StreamReader(stream, Encoding.UTF8);

            // SendMessage opens one connection per message and writes the JSON with no line
            // terminator. ReadLineAsync returns that text when the sender closes the connection,
            // and the next call returns null.
            while (true)
            {
                // Przy użyciu niskiego poziomu TCP zczytuje odczyt np. JSON a następnie tworzy ContentData na jego podstawie.
                string? message = await reader.ReadLineAsync();
                if (message == null) break;

                Content? contentData = JsonSerializer.Deserialize<Content>(message);
                // Invalid JSON throws JsonException, which is caught below. The literal "null"
                // yields null and ends the read.
                if (contentData == null) break;

                // Przy użyciu ProcessMessage prezentuje do użytkownika informację o otrzymanych informacjach.
                ProcessMessage(contentData);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
        }
    }
    private void ProcessMessage(Content contentData)
    {
        try
        {
            // Clears the prompt's row without reading Console.CursorTop: while ReadLine waits, that
            // read waits for the terminal's answer on standard input. The message takes that row.
            Console.Write("\r" + new string(' ', Console.WindowWidth - 1) + "\r");

            if (contentData.Message == "!exit")
            {
                running = false;
                Console.WriteLine($"[info] Użytkownik {contentData.Sender} zakończył sesję");
                return;
            }

            // The reply text does not contain the join phrase, so it triggers no reply back.
            // Wait() blocks this handler until the send finishes.
            if (contentData.Message.Contains("dołączył/a do sesji") && !userOnline)
            {
                SendMessage("jest online! Przywitaj się :D", false).Wait();
            }
            userOnline = true;

            if (contentData.ByUser)
            {
                Console.WriteLine($"[{contentData.SentAt}] {contentData.Sender}: {contentData.Message}");
            }
            else
            {
                Console.WriteLine($"[info] [{contentData.SentAt}] Użytkownik {contentData.Sender} {contentData.Message}");
            }

            Console.Write("> ");
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
        }
    }
    #endregion

    #region Chat
    // StartChat - Metoda Core chatu, zawierająca pętle o warunku spełnionym dopóki running = true. Używa się jej do pobierania wiadomości od użytkownika i przypisaniu jej do odpowiedniej metody zarówno wysyłającej wraz z "!exit" oraz bez.
    private async Task StartChat()
    {
        while (running)
        {
            if (!hasConnected)
            {
                // Sent once, before the first prompt. If the peer is not listening yet, the
                // failure is swallowed in SendMessage and not retried, since hasConnected is still
                // set.
                await SendMessage("dołączył/a do sesji", false);
                hasConnected = true;
            }
            ClearConsoleLine();
            Console.SetCursorPosition(0, Console.CursorTop - 1);
            Console.Write("\n> ");
            string? message = Console.ReadLine();

            if (message == "!exit")
            {
                // "!exit" goes first so the peer stops its loops, and then the readable leave
                // notice follows.
                await SendMessage("!exit", false);
                await SendMessage("opuścił/a sesję", false);
                running = false;
                break;
            }

            // ReadLine returns null when input ends, and that is sent as an empty user message.
            await SendMessage(message ?? "", true);
        }
        _listener.Stop();
    }
    // SendMessage(message, by_user) - Metoda wychodząca poza wątek, używana do wysyłania wiadomości z użytkownika lub innych powiadomień. Tworzy ona nowego TCPClienta oraz tworzy odpowiedni kontekst w postaci klasy Content. Odbiorca otrzyma informacje o nadawcy.
    private async Task SendMessage(string message, bool by_user)
    {
        try
        {
            using TcpClient client = new TcpClient();
            await client.ConnectAsync(_targetIp, _targetPort);

            Content data = new Content
            {
                Sender = _name,
                IpAddress = $"127.0.0.1:{_port}",
                Message = message,
                SentAt = DateTime.Now,
                ByUser = by_user,
            };

            string json = JsonSerializer.Serialize(data);

            using NetworkStream stream = client.GetStream();
            using StreamWriter writer = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true };
            // Disposing the writer and stream at the end of this method closes the connection,
            // which marks the end of the message for the receiver.
            await writer.WriteAsync(json);

            if (by_user)
            {
                ClearConsoleLine();
                // Needs CursorTop >= 2, or SetCursorPosition throws. That error is caught below.
                Console.SetCursorPosition(0, Console.CursorTop - 2);
                Console.WriteLine($"\n[{DateTime.Now}] Ja: {message}");
            }
        }
        catch (Exception e)
        {
            if (userOnline || by_user) Console.WriteLine("[błąd] Nie udało się wysłać wiadomości: "+e.Message);
        }
    }
    #endregion
    private void ClearConsoleLine()
    {
        int pos = Console.CursorTop;
        Console.SetCursorPosition(0, Console.CursorTop);
        // A full-width line can wrap the cursor to the next row, so the saved row is restored
        // afterwards.
        Console.Write(new string(' ', Console.WindowWidth));
        Console.SetCursorPosition(0, pos);
    }
}
