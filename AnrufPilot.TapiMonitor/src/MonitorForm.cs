/*
 * Shows the TAPI lines the session finds in a grid, lets the user tick lines and start or stop
 * monitoring, and lists each reported event as a row. LoadLines fills the grid once the window is
 * shown. StartMonitor passes the ticked device ids and the OWNER choice to the shared session.
 * Session callbacks pass through Post before they touch the grid's status column, the event list
 * or the status label. Stopping, a failed start and closing the window all dispose the session.
 */
namespace AnrufPilot.TapiMonitor;

/// <summary>
/// The raw monitor window: the lines from EnumerateLines with their open status, MONITOR on the chosen
/// lines (optionally with OWNER) and every TapiEvent as a row. TapiSession raises its events on the
/// reader task, so each one is handed to the window with BeginInvoke.
/// </summary>
internal sealed class MonitorForm : Form
{
    readonly DataGridView lines = new() { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    readonly ListView events = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
    readonly CheckBox owner = new() { Text = "OWNER-Privileg anfordern (Steuerung)", AutoSize = true, Margin = new Padding(3, 8, 12, 3) };
    readonly Button start = new() { Text = "MONITOR starten", AutoSize = true };
    readonly Button stop = new() { Text = "Stop", AutoSize = true, Enabled = false };
    readonly Label status = new() { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 6, 0, 0), Text = "TAPI-Leitungen werden gelesen …" };
    // One session for the table and the monitor: the line names read by EnumerateLines name the events.
    readonly TapiSession session = new();

    public MonitorForm()
    {
        Text = "FL AnrufPilot TAPI-Rohmonitor (" + (Environment.Is64BitProcess ? "x64" : "x86") + ")";
        Size = new Size(1200, 760); MinimumSize = new Size(800, 500); StartPosition = FormStartPosition.CenterScreen;
        lines.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Auswahl", FillWeight = 8 });
        foreach (var (h, w) in new[] { ("Device", 8), ("Leitung", 30), ("Provider", 30), ("API", 8), ("Status", 40) })
            lines.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = h, FillWeight = w, ReadOnly = true });
        foreach (var (h, w) in new[] { ("Zeit", 90), ("Device", 55), ("Leitung", 130), ("Meldung", 140), ("Status", 140), ("Anrufer", 110), ("Angerufen", 110), ("Umleitung", 110), ("Details", 700) })
            events.Columns.Add(h, w);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false };
        bar.Controls.AddRange(new Control[] { owner, start, stop });
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(8) };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 35)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 65)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(lines, 0, 0); layout.Controls.Add(bar, 0, 1); layout.Controls.Add(events, 0, 2); layout.Controls.Add(status, 0, 3);
        Controls.Add(layout);
        start.Click += (_, _) => StartMonitor();
        stop.Click += (_, _) => StopMonitor("MONITOR gestoppt.");
        session.Event += e => Post(() => AddEvent(e));
        // Matches rows by the Device cell, so that cell must hold a boxed int or the unboxing cast
        // throws; every matching row gets the text in its Status column (index 5).
        session.LineOpened += (d, text) => Post(() => lines.Rows.Cast<DataGridViewRow>().Where(r => (int)r.Cells[1].Value == d).ToList().ForEach(r => r.Cells[5].Value = text));
        session.Diagnostic += text => Post(() => status.Text = text);
        // Loading on Shown means the window handle already exists, so Diagnostic texts raised
        // during enumeration are not dropped by Post.
        Shown += (_, _) => LoadLines();
        FormClosed += (_, _) => session.Dispose();
    }

    void LoadLines()
    {
        try
        {
            var rows = session.EnumerateLines();
            // Values follow the column order: unticked box, Device, Leitung, Provider, API, and an
            // empty Status.
            foreach (var r in rows) lines.Rows.Add(false, r.DeviceId, r.Name, r.Provider, r.Api, "");
            status.Text = $"{rows.Count} TAPI-Leitung(en) gefunden. Leitungen auswählen und MONITOR starten.";
        }
        catch (Exception ex) { status.Text = "TAPI-Leitungen konnten nicht gelesen werden: " + ex.Message; }
    }

    void StartMonitor()
    {
        // Commits a checkbox edit still in progress, so a box ticked just before clicking start is
        // counted.
        lines.EndEdit();
        var rows = lines.Rows.Cast<DataGridViewRow>().ToList();
        // Only cells holding exactly true count; unticked or null cells are skipped, and an empty
        // selection still goes to Start.
        var devices = rows.Where(r => r.Cells[0].Value is true).Select(r => (uint)(int)r.Cells[1].Value).ToArray();
        // Clears old open results so only the new start's LineOpened texts appear.
        rows.ForEach(r => r.Cells[5].Value = "");
        try { session.Start(devices, owner.Checked); }
        catch (Exception ex) { StopMonitor(ex.Message); return; }
        // OWNER is passed only at Start, so it stays locked while monitoring runs.
        start.Enabled = owner.Enabled = false; stop.Enabled = true;
    }

    void StopMonitor(string text)
    {
        session.Dispose();
        start.Enabled = owner.Enabled = true; stop.Enabled = false;
        status.Text = text;
    }

    void AddEvent(TapiEvent e)
    {
        var item = events.Items.Add(e.Time.ToString("HH:mm:ss.fff"));
        // The order must match the event columns after Zeit.
        item.SubItems.AddRange(new[] { e.Device.ToString(), e.LineName, e.Message, e.State, e.Caller, e.Called, e.Redirecting, e.Details });
        item.EnsureVisible();
    }

    /// <summary>
    /// BeginInvoke queues the update on the UI thread without blocking the caller; without a handle
    /// the update is dropped.
    /// </summary>
    void Post(Action a) { if (IsHandleCreated) BeginInvoke(a); }
}
