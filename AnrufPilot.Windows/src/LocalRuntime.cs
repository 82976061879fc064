using System.Diagnostics;
using System.Net.Sockets;
using AnrufPilot.Core;

namespace AnrufPilot.Windows;

/// <summary>
/// Starts, reports and stops the local speech and language service that listens on LocalSettings.Endpoint. The
/// service is installed into the data folder ("Lokal"); its start script is "start.cmd" on Windows and "start.sh"
/// elsewhere and receives the endpoint, token and models as environment variables. A service already answering
/// on the endpoint is used as it is. Restartable: Dispose stops only the process this object started.
/// </summary>
internal sealed class LocalRuntime : IDisposable
{
    private readonly object gate = new();
    private Process? process;
    public string Status { get; private set; } = "Lokaler Sprachdienst gestoppt";
    public static string ServiceFolder => Path.Combine(Program.DataDirectory, "Lokal");

    public void Start(LocalSettings s)
    {
        lock (gate)
        {
            if (process is { HasExited: false }) return;
            var endpoint = new Uri(s.Endpoint);
            if (Answers(endpoint)) { Status = "Lokaler Sprachdienst läuft unter " + endpoint; return; }
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            string script = Path.Combine(ServiceFolder, windows ? "start.cmd" : "start.sh");
            if (!File.Exists(script)) throw new InvalidOperationException("Lokaler Sprachdienst ist nicht installiert (" + script + " fehlt). Unter Stimmen & Lokal zuerst 'Sprachdienst installieren' wählen.");
            var info = new ProcessStartInfo(windows ? "cmd.exe" : "/bin/sh", windows ? "/d /c \"" + script + "\"" : "\"" + script + "\"") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = ServiceFolder };
            info.EnvironmentVariables["ANRUFPILOT_HOST"] = endpoint.Host;
            info.EnvironmentVariables["ANRUFPILOT_PORT"] = endpoint.Port.ToString();
            info.EnvironmentVariables["ANRUFPILOT_TOKEN"] = s.AccessToken;
            info.EnvironmentVariables["ANRUFPILOT_TTS_MODEL"] = s.TtsModel;
            info.EnvironmentVariables["ANRUFPILOT_CHAT_MODEL"] = s.ChatModel;
            info.EnvironmentVariables["ANRUFPILOT_RECOGNITION_MODEL"] = s.RecognitionModel;
            process = Process.Start(info);
            Status = "Lokaler Sprachdienst startet unter " + endpoint + " …";
        }
    }

    public void Install() => RunInstaller("install", "");

    public void InstallOllama(string model) => RunInstaller("install-ollama", model);

    /// <summary>
    /// The installer scripts ship beside the program in "LocalService" and download Python, the models or Ollama.
    /// </summary>
    private void RunInstaller(string name, string argument)
    {
        bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        string script = Path.Combine(AppContext.BaseDirectory, "LocalService", name + (windows ? ".cmd" : ".sh"));
        if (!File.Exists(script)) throw new InvalidOperationException("Installationsprogramm fehlt: " + script);
        Directory.CreateDirectory(ServiceFolder);
        Process.Start(new ProcessStartInfo(windows ? "cmd.exe" : "/bin/sh", (windows ? "/d /c " : "") + "\"" + script + "\" \"" + ServiceFolder + "\" " + argument) { UseShellExecute = windows, WorkingDirectory = ServiceFolder });
        Status = "Installation gestartet: " + name + " …";
    }

    private static bool Answers(Uri endpoint)
    {
        try
        {
            using var tcp = new TcpClient();
            return tcp.ConnectAsync(endpoint.Host, endpoint.Port).Wait(TimeSpan.FromMilliseconds(400)) && tcp.Connected;
        }
        catch { return false; }
    }

    public void Dispose()
    {
        lock (gate)
        {
            try { if (process is { HasExited: false }) process.Kill(); } catch { }
            process?.Dispose();
            process = null;
            Status = "Lokaler Sprachdienst gestoppt";
        }
    }
}
