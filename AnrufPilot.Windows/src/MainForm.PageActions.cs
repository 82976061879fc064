/*
 * Handles the main window's page actions for announcements, call-flow nodes and phone-system
 * connection setup, all working on the shared settings object `edit`. Adding or removing list
 * entries changes edit's lists and then calls Navigate(page) to rebuild the current page so its
 * grids rebind. Editor controls write their changes straight into the bound objects. The small
 * static helpers serve as predicates and selectors for queries elsewhere in the form. The async
 * actions await preview or network discovery and report results in the status bar afterwards.
 */
using System.ComponentModel;
using AnrufPilot.Core;

namespace AnrufPilot.Windows;

sealed partial class MainForm : Form
{
    static bool IsRequiredQuestion(AssistantQuestion q) => q.Enabled && q.Required;
    static string DescribeCheck(ConnectionCheck x) => $"{x.State} · {x.Step}: {x.Detail}";
    static bool IsEnabledConnection(PhoneConnectionSettings x) => x.Enabled;
    /// <summary>
    /// A line counts as usable only when it is enabled, its Source equals "TAPI" ignoring case, and
    /// its DeviceId is non-negative; for example, "tapi" with DeviceId 0 passes, while DeviceId -1
    /// fails.
    /// </summary>
    static bool IsUsableTapiLine(CtiLineRule x) => x.Enabled && x.Source.Equals("TAPI", StringComparison.OrdinalIgnoreCase) && x.DeviceId >= 0;
    static int LineDeviceId(CtiLineRule x) => x.DeviceId;
    static string ColumnKey(DataGridViewColumn c) => c.Name;
    static GridColumnLayout ColumnLayout(DataGridViewColumn c) => new() { Width = c.Width, DisplayIndex = c.DisplayIndex, Visible = c.Visible };
    static bool IsApprovedKnowledge(KnowledgeEntry k) => k.Approved;
    static bool IsSipReady(TelephonyConnectionSnapshot x) => x.SipReady;
    static bool IsMonitorReady(TelephonyConnectionSnapshot x) => x.MonitorReady;
    static string AnnouncementName(Announcement a) => a.Name;

    /// <summary>
    /// Skips the action once the form is disposed or disposing. It swallows every
    /// ObjectDisposedException, but an InvalidOperationException only when its message mentions
    /// "disposed"; all other exceptions propagate.
    /// </summary>
    void InvokeIfAlive(Action action)
    {
        if (IsDisposed || Disposing) return;
        try { action(); }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException ex) when (ex.Message.Contains("disposed", StringComparison.OrdinalIgnoreCase)) { }
    }

    #region Ansagen
    /// <summary>
    /// Navigate(page) rebuilds the current page so the grid shows the new entry.
    /// </summary>
    void AddAnnouncement() { edit.Announcements.Add(new Announcement()); Navigate(page); }

    void RemoveAnnouncement(DataGridView grid)
    {
        if (grid.CurrentRow?.DataBoundItem is Announcement a) { edit.Announcements.Remove(a); Navigate(page); }
    }

    void ImportAnnouncementWave(DataGridView grid)
    {
        if (grid.CurrentRow?.DataBoundItem is not Announcement a) return;
        using OpenFileDialog dialog = new() { Filter = "WAV-Audio|*.wav" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Files over 20 MiB (20,971,520 bytes) are rejected before the whole file is read into
        // memory.
        if (new FileInfo(dialog.FileName).Length > 20 * 1024 * 1024) throw new InvalidOperationException("WAV-Datei ist zu groß.");
        // The audio is decoded with ReadPcmu and rewritten with ToWave, so the stored copy is the
        // re-encoded result rather than the chosen file.
        byte[] wave = WaveAudio.ToWave(WaveAudio.ReadPcmu(File.ReadAllBytes(dialog.FileName)));
        // A fresh GUID file name under Medien keeps earlier imports from being overwritten; the
        // announcement then points at this copy.
        string path = Path.Combine(Program.DataDirectory, "Medien", Guid.NewGuid() + ".wav");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, wave);
        a.WavFile = path;
        grid.Refresh();
    }

    async Task PreviewSelectedAnnouncement(DataGridView grid)
    {
        // EndEdit commits a pending cell edit first, so the preview uses values that were just
        // typed.
        grid.EndEdit();
        if (grid.CurrentRow?.DataBoundItem is Announcement a) await Preview(a);
    }

    void StopPreview() => player?.Stop();
    void SetAnnouncementEngine(string v) => edit.Ai.AnnouncementEngine = v;
    void SetVoice(string v) => edit.Ai.Voice = v;
    void SetWindowsVoice(string v) => edit.Ai.WindowsVoice = v;
    #endregion

    #region Ablauf
    void AddFlowNode() { edit.Nodes.Add(new FlowNode()); Navigate(page); }

    void RemoveFlowNode(DataGridView grid)
    {
        if (grid.CurrentRow?.DataBoundItem is FlowNode n) { edit.Nodes.Remove(n); Navigate(page); }
    }

    void ResetDefaultFlow()
    {
        // If no node has Id "start", StartNode is still set to "start", but no Next link is
        // changed.
        edit.StartNode = "start";
        FlowNode? start = edit.Nodes.Find(n => n.Id == "start");
        if (start != null) start.Next = "handy";
        status.Text = "Standardablauf geändert. Speichern nicht vergessen.";
    }

    void RefreshNodeEditor(DataGridView grid, FlowLayoutPanel editor)
    {
        // Every child except the first is removed and disposed; the first control stays across
        // rebuilds.
        foreach (Control old in editor.Controls.Cast<Control>().Skip(1).ToArray()) { editor.Controls.Remove(old); old.Dispose(); }
        if (grid.CurrentRow?.DataBoundItem is not FlowNode n) return;
        editor.Controls.Add(Field("Name", n.Name, v => { n.Name = v; grid.Refresh(); }, false, false));
        // The rebuild is deferred with BeginInvoke until this change handler returns, because the
        // rebuild disposes the control that raised the event.
        editor.Controls.Add(Choice("Aktion", n.Action.ToString(), Enum.GetNames<NodeAction>(), v => { n.Action = Enum.Parse<NodeAction>(v); BeginInvoke(() => RefreshNodeEditor(grid, editor)); }));
        if (n.Action is NodeAction.Ansage or NodeAction.Menü)
        {
            string[] names = edit.Announcements.Select(AnnouncementName).ToArray();
            // The chosen name is stored as the announcement's Id; with duplicate names the first
            // match wins, and an unknown name stores an empty string.
            editor.Controls.Add(Choice("Ansage", edit.Announcements.Find(a => a.Id == n.AnnouncementId)?.Name ?? "", names, v => n.AnnouncementId = edit.Announcements.Find(a => a.Name == v)?.Id ?? ""));
        }
        // Spaces are stripped, so "030 1234" is stored as "0301234".
        if (n.Action == NodeAction.Weiterleiten) editor.Controls.Add(Field("Zielnummer", n.Phone, v => n.Phone = v.Replace(" ", ""), false, false));
        if (n.Action is NodeAction.Warten or NodeAction.Menü) editor.Controls.Add(Number("Sekunden", n.Seconds, 1, 120, v => n.Seconds = (int)v, 0));
        if (n.Action is NodeAction.Ansage or NodeAction.Warten) editor.Controls.Add(Target("Danach", n.Next, v => n.Next = v));
        if (n.Action is NodeAction.Menü or NodeAction.Weiterleiten or NodeAction.KI) editor.Controls.Add(Target("Bei Fehler / keiner Eingabe", n.Failure, v => n.Failure = v));
        if (n.Action == NodeAction.Menü)
            foreach (char key in "0123456789*#")
            {
                // Maps '5' to "Digit5", '*' to "DigitStar" and '#' to "DigitHash". The setter
                // looks the property up by reflection, so renaming those FlowNode properties only
                // fails at runtime.
                string property = key switch { '*' => "DigitStar", '#' => "DigitHash", _ => "Digit" + key };
                editor.Controls.Add(Target("Taste " + key, n.Digit(key), v => typeof(FlowNode).GetProperty(property)!.SetValue(n, v)));
            }
        Fit();
    }

    void SetStartNode(string v) => edit.StartNode = v;
    void SetFallbackNode(string v) => edit.FallbackNode = v;
    #endregion

    #region Anschluss
    void StartDirectSipWithAssistant()
    {
        edit.DirectSipFlowEnabled = true;
        edit.Assistant.Enabled = true;
        edit.StartNode = "ki";
        status.Text = "Direkter SIP-Ablauf startet bei der KI. CTI/TAPI-Leitungen bleiben auf ihrer eigenen Regel unter CTI-Zentrale.";
        Navigate("Anschluss-Assistent");
    }

    async Task DiscoverPhoneSystems(DataGridView discoveryGrid, bool deep)
    {
        // SIP server and monitor hosts from the main and all additional connections are passed to
        // discovery; the list may contain duplicates or empty values.
        List<string> hosts = new() { edit.Sip.Server, edit.FritzMonitor.Host };
        hosts.AddRange(edit.AdditionalConnections.SelectMany(x => new[] { x.Sip.Server, x.FritzMonitor.Host }));
        status.Text = deep ? "Lokales Netz wird nach Telefonanlagen durchsucht …" : "FRITZ!Boxen und bekannte Anlagen werden gesucht …";
        // shutdown.Token lets closing the form cancel the search.
        IReadOnlyList<DiscoveredPhoneSystem> found = await PhoneDiscovery.DiscoverAsync(hosts, deep, shutdown.Token);
        // The grid may have been disposed during the await, so it is rebound only if it is still
        // alive.
        if (!discoveryGrid.IsDisposed) discoveryGrid.DataSource = new BindingList<DiscoveredPhoneSystem>(found.ToList());
        status.Text = found.Count == 0 ? "Keine passende Anlage automatisch erkannt. IP-Adresse kann weiterhin manuell eingetragen werden." : found.Count + " mögliche Anlage(n) gefunden.";
    }

    void ShowSetupGuide(DataGridView discoveryGrid)
    {
        // The exception text is the user-facing prompt to select a row first.
        if (discoveryGrid.CurrentRow?.DataBoundItem is not DiscoveredPhoneSystem system) throw new InvalidOperationException("Bitte zuerst eine erkannte Anlage auswählen.");
        MessageBox.Show(this, SetupGuide.For(system), "Einrichtung · " + system.Name);
    }

    void ShowProfileHelp() => MessageBox.Show(this, PhoneProfiles.Help(edit.Sip.Profile), "Einrichtung");

    /// <summary>
    /// Prefixes the result text with a fixed label and the current local time before copying it.
    /// </summary>
    void CopyDiagnostics(TextBox result) => Clipboard.SetText("Muster AnrufPilot 1.10.22 · " + DateTimeOffset.Now + "\r\n" + result.Text);
    #endregion
}
