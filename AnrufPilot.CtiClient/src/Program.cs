/*
 * Starts the client as a single instance per user session. A named mutex decides whether this
 * process is the first one; a later start only sets a named auto-reset event and exits. The first
 * instance keeps a background thread waiting on that event, which brings its ClientForm forward
 * through BeginInvoke until the form closes. The remaining types are the persisted settings:
 * global values, named profiles with a matching subset, and timing and behaviour switches for call
 * dispatch.
 */
using AnrufPilot.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.Json;
using System.Windows.Forms;

namespace AnrufPilot.CtiClient;

internal static class Program
{
    /// <summary>
    /// Per-user data lives under local application data; connector data lives under the
    /// machine-wide common application data folder, where LocalTapiBridge writes connector.ini.
    /// </summary>
    internal static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORDAREX LABS", "AnrufPilot CTI Client");
    internal static readonly string ConnectorDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORDAREX LABS", "FL CTI Connector");
    private static Mutex? instanceMutex;

    [STAThread]
    private static void Main()
    {
        // The mutex is requested with initial ownership; isNew is false when a process in the same
        // session already created it.
        instanceMutex = new Mutex(true, @"Local\CALNOREX_FL_ANRUFPILOT_CTI_CLIENT", out bool isNew);
        using EventWaitHandle activateSignal = new(false, EventResetMode.AutoReset, @"Local\CALNOREX_FL_ANRUFPILOT_CTI_CLIENT_ACTIVATE");
        if (!isNew)
        {
            // Wakes the running instance's activation thread so it shows its window; this process
            // then ends without opening a form.
            try { activateSignal.Set(); } catch { }
            instanceMutex.Dispose();
            instanceMutex = null;
            return;
        }

        try
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using var activationStop = new CancellationTokenSource();
            var form = new ClientForm();
            var activationThread = new Thread(() =>
            {
                while (!activationStop.IsCancellationRequested)
                {
                    try
                    {
                        // Waits at most 500 ms per pass so a cancelled activationStop is noticed
                        // even when no signal arrives.
                        if (!activateSignal.WaitOne(500)) continue;
                        if (activationStop.IsCancellationRequested) break;
                        if (!form.IsDisposed) form.BeginInvoke(new Action(form.ActivateFromExternal));
                    }
                    catch (ObjectDisposedException) { break; }
                    catch (InvalidOperationException)
                    {
                        if (form.IsDisposed) break;
                    }
                }
            })
            {
                // A background thread cannot keep the process alive after Application.Run returns.
                IsBackground = true,
                Name = "FL CTI Client Fensteraktivierung"
            };
            activationThread.Start();
            try
            {
                Application.Run(form);
            }
            finally
            {
                activationStop.Cancel();
                // Setting the event wakes the thread at once instead of after its 500 ms wait, and
                // Join waits at most one second.
                try { activateSignal.Set(); } catch { }
                try { activationThread.Join(1000); } catch { }
            }
        }
        finally
        {
            // ReleaseMutex throws if this thread does not own the mutex; that case is ignored
            // before disposing.
            try { instanceMutex!.ReleaseMutex(); } catch { }
            instanceMutex!.Dispose();
            instanceMutex = null;
        }
    }
}

internal sealed class ClientSettings
{
    public string Server { get; set; } = "";
    public int Port { get; set; } = 6240;
    public int DiscoveryPort { get; set; } = 6241;
    public string Token { get; set; } = "";
    public string Name { get; set; } = Environment.UserName;
    public string Extension { get; set; } = "";
    public string ServerFingerprint { get; set; } = "";
    public bool AutoConnect { get; set; } = true;
    public bool StartWithWindows { get; set; } = true;
    public string LastTapiLineSignature { get; set; } = "";
    public string PreferredOutgoingLineKey { get; set; } = "";
    public string RingSound { get; set; } = "Klingeln";
    public string TestNumber { get; set; } = "01721234567";
    public string LastProfileName { get; set; } = "";
    /// <summary>
    /// Profiles are keyed by name, compared case-insensitively.
    /// </summary>
    public Dictionary<string, ClientProfile> Profiles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Dictionary<string, int>> GridWidths { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Dictionary<string, int>> GridOrder { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Dictionary<string, bool>> GridVisibility { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, bool> ThirdPartyLineForwarding { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public CtiConnectorClientSettings Connector { get; set; } = new();
    public DispatchCompatibilitySettings DispatchCompatibility { get; set; } = new();
}

/// <summary>
/// Holds the connection and behaviour subset of ClientSettings under one name; its default Name is
/// a fixed string rather than the Windows user name.
/// </summary>
internal sealed class ClientProfile
{
    public string Server { get; set; } = "";
    public int Port { get; set; } = 6240;
    public int DiscoveryPort { get; set; } = 6241;
    public string Token { get; set; } = "";
    public string Name { get; set; } = "Arbeitsplatz";
    public string Extension { get; set; } = "";
    public string ServerFingerprint { get; set; } = "";
    public bool AutoConnect { get; set; } = true;
    public bool StartWithWindows { get; set; } = true;
    public string PreferredOutgoingLineKey { get; set; } = "";
    public string RingSound { get; set; } = "Klingeln";
    public string TestNumber { get; set; } = "01721234567";
    public Dictionary<string, bool> ThirdPartyLineForwarding { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public CtiConnectorClientSettings Connector { get; set; } = new();
    public DispatchCompatibilitySettings DispatchCompatibility { get; set; } = new();
}


internal sealed class DispatchCompatibilitySettings
{
    public string Profile { get; set; } = "Kompatibel (empfohlen)";
    public bool StabilizeAnswerTransition { get; set; } = true;
    public bool MergeReplacementCallId { get; set; } = true;
    /// <summary>
    /// Both delays are in milliseconds, defaulting to 1400 and 2600; FinalReleaseDelayMs defaults
    /// to 0.
    /// </summary>
    public int ReleaseDelayMs { get; set; } = 1400;
    public int ContinuationWindowMs { get; set; } = 2600;
    public bool SuppressUnknownTransition { get; set; } = true;
    public bool UnknownMeansAnswerContinuation { get; set; } = true;
    public bool SendConnectedOnAnswerContinuation { get; set; } = true;
    public bool ReannounceWaitingIncomingAfterActiveEnds { get; set; } = true;
    public bool WriteDiagnosticLog { get; set; } = true;
    public int FinalReleaseDelayMs { get; set; }
}
