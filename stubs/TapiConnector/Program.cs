// STAND-IN for the "FL Client TAPI-Connector", the Windows TAPI service provider on a workstation that
// talks to the CTI client's local bridge (LocalTapiBridge, 127.0.0.1:6250; tab-separated lines, string
// fields base64 UTF-8). The real provider is a Windows driver that is not here. This console program
// logs in with the local token, prints the lines and calls it receives, and sends what is typed on its
// input:   DIAL <number> [lineKey]   ANSWER <callId> [lineKey]   DROP <callId> [lineKey]   STATUS <text>
// Start:   mono TapiConnector.exe [token] [port]   (without arguments both come from connector.ini,
//          which the client writes into its connector data folder)
using System.Net.Sockets;
using System.Text;

var token = args.Length > 0 ? args[0] : Ini("Token");
var port = args.Length > 1 ? int.Parse(args[1]) : int.TryParse(Ini("Port"), out var p) ? p : 6250;
using var tcp = new TcpClient();
tcp.Connect("127.0.0.1", port);
var reader = new StreamReader(tcp.GetStream(), new UTF8Encoding(false));
var writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
writer.WriteLine("HELLO\t" + token);
var gate = new object();
var lineKeys = new List<string>();
var callLines = new Dictionary<string, string>(StringComparer.Ordinal);
var receiver = new Thread(() =>
{
    try
    {
        for (var text = reader.ReadLine(); text is not null; text = reader.ReadLine())
        {
            var f = text.Split('\t');
            if (f[0] == "OK") Say("Angemeldet an der lokalen TAPI-Bridge 127.0.0.1:" + port);
            else if (f[0] == "ERROR") Say("Abgewiesen: " + string.Join(" ", f.Skip(1)));
            else if (f[0] == "LINES" && f.Length >= 2) { lock (gate) lineKeys.Clear(); Say("LINES " + f[1]); }
            else if (f[0] == "LINE" && f.Length >= 7)
            {
                lock (gate) lineKeys.Add(B(f[2]));
                Say($"LINE {f[1]} {B(f[2])} \"{B(f[3])}\" wählen={f[4]} annehmen={f[5]} auflegen={f[6]}");
            }
            else if (f[0] == "CALL" && f.Length >= 7)
            {
                lock (gate) callLines[B(f[1])] = B(f[2]);
                Say($"CALL {B(f[1])} {B(f[2])} {B(f[3])} {B(f[4])} {B(f[5])} -> {B(f[6])}");
            }
            else Say(text);
        }
    }
    catch (Exception ex) { Say("Lesefehler: " + ex.Message); }
    Say("Verbindung zur TAPI-Bridge beendet");
    Environment.Exit(0);
}) { IsBackground = true };
receiver.Start();

for (var input = Console.ReadLine(); input is not null; input = Console.ReadLine())
{
    var parts = input.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
    var command = parts.Length > 0 ? parts[0].ToUpperInvariant() : "";
    if (command == "STATUS" && parts.Length > 1) { writer.WriteLine("STATUS\t" + E(string.Join(" ", parts.Skip(1)))); continue; }
    if (command is not ("DIAL" or "ANSWER" or "DROP") || parts.Length < 2) { Say("Eingabe: DIAL <Nummer> [Leitung] | ANSWER <CallId> [Leitung] | DROP <CallId> [Leitung] | STATUS <Text>"); continue; }
    // Without a given line a call command uses the line the call was reported on; DIAL leaves it empty
    // so the client takes its standard line.
    string line;
    lock (gate) line = parts.Length > 2 ? parts[2] : command != "DIAL" && callLines.TryGetValue(parts[1], out var known) ? known : "";
    writer.WriteLine(command + "\t" + E(line) + "\t" + E(parts[1]));
    Say($"gesendet: {command} {parts[1]} {line}");
}
receiver.Join();

static void Say(string text) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {text}");
static string E(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
static string B(string value) { try { return Encoding.UTF8.GetString(Convert.FromBase64String(value)); } catch { return ""; } }
static string Ini(string key)
{
    var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORDAREX LABS", "FL CTI Connector", "connector.ini");
    return File.Exists(file) ? File.ReadLines(file).Where(x => x.StartsWith(key + "=", StringComparison.Ordinal)).Select(x => x[(key.Length + 1)..]).FirstOrDefault() ?? "" : "";
}
