/// <summary>
/// Reads a name, a listening port, a target address and a target port from the console, then runs a
/// Peer until it finishes; any exception is printed and ends the program.
/// </summary>
public class Program
{
    public static async Task Main(string[] args)
    {
        string targetIp = "";
        int targetPort = 0;

        try
        {
            Console.Clear();
            // Uzupełnienie danych przez użytkownika
            Console.WriteLine("Jak się nazywasz?");
            string name = Console.ReadLine() ?? "User";
            Console.WriteLine("Wybierz port, którym będziesz posługiwał się do P2P: ");
            // The default applies only when input has ended; an empty or non-numeric line makes
            // int.Parse throw.
            int port = int.Parse(Console.ReadLine() ?? "5000");
            Console.WriteLine("Wpisz adres IP odbiorcy: ");
            targetIp = Console.ReadLine();
            Console.WriteLine("Podaj port odbiorcy: ");
            targetPort = int.Parse(Console.ReadLine() ?? "5001");

            // Startowanie Peer z argumentami uzupełnionymi powyżej
            Console.Clear();
            var peer = new Peer(port, targetIp ?? "127.0.0.1", targetPort, name);
            await peer.Start();
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
        }
    }
}
