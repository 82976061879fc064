/*
 * Provides the dialogs that decide which workstations are signalled for which CTI lines, plus
 * saving and restoring DataGridView column layouts. The matrix dialog reads enabled clients and
 * lines from the settings being edited, shows one checkbox per client and line, and checks every
 * row before it writes the AllowedClients values back. It then applies the live CTI settings and
 * saves. Column layouts are read once from a JSON file into a cache keyed by grid key and then by
 * column name. Grids are restored from that cache and wired to a GridLayoutScope that later writes
 * it back. A virtual test call needs a running CTI server and a line that the client may use; the
 * user picks the line when there is more than one.
 */
using System.Drawing;
using System.Text.Json;
using AnrufPilot.Core;

namespace AnrufPilot.Windows;

internal partial class MainForm
{
    private void ConfigureClientLineMatrix()
    {
        // Sorting fixes the order of columns and rows, so the same settings always give the same
        // matrix.
        var clients = edit.CtiServer.Clients.Where(x => x.Enabled).OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        var lines = edit.CtiServer.Lines.Where(x => x.Enabled).OrderBy(x => x.Source).ThenBy(x => x.DeviceId).ThenBy(x => x.Name).ToList();
        // Both checks throw before any window opens, so an empty setup never shows an empty grid.
        if (clients.Count == 0) throw new InvalidOperationException("Es ist noch kein aktiver Arbeitsplatz angelegt.");
        if (lines.Count == 0) throw new InvalidOperationException("Es ist noch keine aktive Leitung vorhanden.");

        using var form = new Form
        {
            Text = "Leitungen ↔ Arbeitsplätze · Zuordnungsmatrix",
            Size = new Size(1180, 760),
            MinimumSize = new Size(900, 620),
            StartPosition = FormStartPosition.CenterParent,
            Font = Font
        };
        var matrix = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            AllowUserToOrderColumns = false
        };
        matrix.Columns.Add(new DataGridViewTextBoxColumn { Name = "Line", HeaderText = "Leitung", ReadOnly = true, Width = 260 });
        matrix.Columns.Add(new DataGridViewTextBoxColumn { Name = "Source", HeaderText = "Quelle", ReadOnly = true, Width = 85 });
        matrix.Columns.Add(new DataGridViewTextBoxColumn { Name = "Device", HeaderText = "TAPI-ID", ReadOnly = true, Width = 75 });
        foreach (var client in clients)
        {
            // The width is the measured text plus 38, clamped to 110–190 (text measuring 100 gives
            // 138; text measuring 200 gives 190). The Tag holds the client so that later loops can
            // find client columns by type instead of by name.
            var column = new DataGridViewCheckBoxColumn { Name = "C_" + client.Name, HeaderText = client.Name, Width = Math.Max(110, Math.Min(190, TextRenderer.MeasureText(client.Name, Font).Width + 38)), Tag = client };
            matrix.Columns.Add(column);
        }
        foreach (var line in lines)
        {
            var row = matrix.Rows[matrix.Rows.Add()];
            row.Tag = line;
            row.Cells["Line"].Value = line.Name;
            row.Cells["Source"].Value = line.Source;
            row.Cells["Device"].Value = line.DeviceId;
            // Each checkbox starts as the line's current Allows result for that client.
            foreach (var client in clients) row.Cells["C_" + client.Name].Value = line.Allows(client.Name);
        }
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), RowCount = 3 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        form.Controls.Add(layout);
        layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(1080, 0), Text = "Hier siehst du alle aktiven TAPI-/SIP-Leitungen und alle Arbeitsplätze gleichzeitig. Haken = dieser Arbeitsplatz erhält Rufsignalisierung dieser Leitung. So musst du nicht mehr jede kleine Auswahlliste einzeln öffnen. Mindestens ein Arbeitsplatz muss je Leitung ausgewählt bleiben." });
        layout.Controls.Add(matrix);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        var all = new Button { Text = "Alles markieren", AutoSize = true };
        // Only columns tagged with a client are ticked; the read-only text columns are left
        // unchanged.
        all.Click += (_, _) => { foreach (DataGridViewRow row in matrix.Rows) foreach (DataGridViewColumn col in matrix.Columns) if (col.Tag is CtiClientAccount) row.Cells[col.Index].Value = true; };
        buttons.Controls.Add(all);
        var save = new Button { Text = "Zuordnung übernehmen", AutoSize = true, DialogResult = DialogResult.OK };
        buttons.Controls.Add(save);
        buttons.Controls.Add(new Button { Text = "Abbrechen", AutoSize = true, DialogResult = DialogResult.Cancel });
        layout.Controls.Add(buttons);
        // Any result other than OK, including closing the window, returns here and discards every
        // checkbox change.
        if (form.ShowDialog(this) != DialogResult.OK) return;

        // EndEdit commits a checkbox cell that is still being edited, so the last click is not
        // lost.
        matrix.EndEdit();
        var updates = new List<(CtiLineRule Line, string AllowedClients)>();
        foreach (DataGridViewRow row in matrix.Rows)
        {
            if (row.Tag is not CtiLineRule line) continue;
            var allowed = new List<string>();
            foreach (DataGridViewColumn col in matrix.Columns)
            {
                if (col.Tag is not CtiClientAccount client) continue;
                // A cell whose Value is null counts as unticked.
                if (Convert.ToBoolean(row.Cells[col.Index].Value ?? false)) allowed.Add(client.Name);
            }
            // Rules are written only once every row has a client, so throwing here changes no line.
            if (allowed.Count == 0) throw new InvalidOperationException($"Leitung '{line.Name}' hat keinen Arbeitsplatz. Bitte mindestens einen Haken setzen.");
            // When every enabled client is ticked, an empty string is stored; otherwise the names
            // are joined with "; ". With enabled clients A, B and C, ticking A and C gives "A; C",
            // and ticking all three gives "".
            updates.Add((line, allowed.Count == clients.Count ? "" : string.Join("; ", allowed)));
        }
        // The collected values are assigned only after every row has passed validation. The live
        // settings are applied before saving.
        foreach (var (line, allowedClients) in updates) line.AllowedClients = allowedClients;
        ApplyLiveCtiSettings();
        Save();
        status.Text = "Leitungs-/Arbeitsplatz-Zuordnung gespeichert und an verbundene Clients übertragen.";
    }

    /// <summary>
    /// The file is read only on the first call, and later calls return the cached dictionary. A
    /// missing file, an error while reading or parsing, or a null result each leaves an empty
    /// dictionary, so callers never receive null.
    /// </summary>
    private Dictionary<string, Dictionary<string, GridColumnLayout>> CtiGridLayouts()
    {
        if (ctiGridLayoutCache is not null) return ctiGridLayoutCache;
        try
        {
            ctiGridLayoutCache = File.Exists(CtiGridLayoutPath)
                ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, GridColumnLayout>>>(File.ReadAllText(CtiGridLayoutPath), Json.Options) ?? []
                : [];
        }
        catch { ctiGridLayoutCache = []; }
        return ctiGridLayoutCache;
    }

    /// <summary>
    /// Writes the whole cache, loading it first if needed. Any exception is swallowed, so the
    /// caller gets no sign that the write failed.
    /// </summary>
    private void SaveCtiGridLayouts()
    {
        try
        {
            Directory.CreateDirectory(Program.DataDirectory);
            File.WriteAllText(CtiGridLayoutPath, JsonSerializer.Serialize(CtiGridLayouts(), Json.Options));
        }
        catch { }
    }

    /// <summary>
    /// Saved entries take priority over defaults; a default width is used only for a column that
    /// has no saved entry. Columns found in neither are left as they are.
    /// </summary>
    private void EnableCtiGridPersistence(DataGridView grid, string key, Dictionary<string, int>? defaults = null)
    {
        // With automatic sizing switched off, the restored widths are not recalculated by the
        // grid.
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        grid.AllowUserToOrderColumns = true;
        var restoring = true;
        try
        {
            var saved = CtiGridLayouts().TryGetValue(key, out var found) ? found : null;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                if (saved is not null && saved.TryGetValue(column.Name, out var layout))
                {
                    // A saved or default width below the column's MinimumWidth is raised to that
                    // minimum.
                    column.Width = Math.Max(column.MinimumWidth, layout.Width);
                    column.Visible = layout.Visible;
                }
                else if (defaults is not null && defaults.TryGetValue(column.Name, out var width))
                {
                    column.Width = Math.Max(column.MinimumWidth, width);
                }
            }
            if (saved is not null)
            {
                // Indexes are applied in ascending order, so later assignments do not push earlier
                // columns out of place. Saved names that no longer exist, and indexes outside
                // 0..Count-1, are skipped.
                foreach (var item in saved.OrderBy(x => x.Value.DisplayIndex))
                {
                    if (!grid.Columns.Contains(item.Key)) continue;
                    var column = grid.Columns[item.Key];
                    if (item.Value.DisplayIndex >= 0 && item.Value.DisplayIndex < grid.Columns.Count)
                    {
                        // A DisplayIndex that the grid rejects is ignored, and the column keeps
                        // its current position.
                        try { column.DisplayIndex = item.Value.DisplayIndex; } catch { }
                    }
                }
            }
        }
        catch { }
        finally { restoring = false; }

        // Saving is debounced by GridLayoutScope: a drag that fires many width or order events writes the
        // file once, 350 ms after the last one, and the timer is released together with the grid.
        var scope = new GridLayoutScope { grid = grid, owner = this, key = key, persistTimer = new System.Windows.Forms.Timer { Interval = 350 } };
        // The timer tick writes the layout, and the three column events restart the debounce.
        scope.persistTimer.Tick += scope.OnPersistTimerTick;
        grid.ColumnWidthChanged += scope.OnColumnWidthChanged;
        grid.ColumnDisplayIndexChanged += scope.OnColumnDisplayIndexChanged;
        grid.ColumnStateChanged += scope.OnColumnStateChanged;
        // Disposing the grid triggers the scope's cleanup.
        grid.Disposed += scope.OnGridDisposed;
    }

    /// <summary>
    /// Throws if the client is disabled or the integrated CTI server has not been started.
    /// </summary>
    private void StartVirtualCtiCallForClient(CtiClientAccount client)
    {
        if (!client.Enabled) throw new InvalidOperationException($"Arbeitsplatz '{client.Name}' ist deaktiviert.");
        if (integratedCtiServer is null) throw new InvalidOperationException("CTI-Zentrale zuerst starten.");
        // Only enabled lines that allow this client are offered. They are ordered by source and
        // device ID, so the first one is the default choice.
        var lines = edit.CtiServer.Lines
            .Where(x => x.Enabled && x.Allows(client.Name))
            .OrderBy(x => x.Source)
            .ThenBy(x => x.DeviceId)
            .ToList();
        if (lines.Count == 0) throw new InvalidOperationException($"Arbeitsplatz '{client.Name}' hat noch keine aktive Leitung. Bitte zuerst 'Leitungen für Arbeitsplatz' verwenden.");
        var line = lines[0];
        // The picker appears only when more than one line fits; a single line is used straight
        // away.
        if (lines.Count > 1)
        {
            using var form = new Form
            {
                Text = "Testleitung für " + client.Name,
                Size = new Size(820, 560),
                MinimumSize = new Size(700, 480),
                StartPosition = FormStartPosition.CenterParent,
                Font = Font
            };
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), RowCount = 3 };
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            form.Controls.Add(table);
            table.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(540, 0), Text = "Wähle die Leitung, über die der virtuelle eingehende Ruf an diesen Arbeitsplatz geschickt werden soll." });
            var list = new ListBox { Dock = DockStyle.Fill, Font = new Font(Font.FontFamily, 10.5f) };
            foreach (var l in lines)
            {
                // Each entry shows name, source, device ID and the line key that the hub server
                // derives for the line.
                list.Items.Add(new ClientLineChoice(l, $"{l.Name}   |   {l.Source}   |   Device-ID {l.DeviceId}   |   {CtiHubServer.LineKeyOf(l)}"));
            }
            list.SelectedIndex = 0;
            table.Controls.Add(list);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            buttons.Controls.Add(new Button { Text = "Weiter", AutoSize = true, DialogResult = DialogResult.OK });
            buttons.Controls.Add(new Button { Text = "Abbrechen", AutoSize = true, DialogResult = DialogResult.Cancel });
            table.Controls.Add(buttons);
            // Cancelling, or having no selected entry, returns without starting a call.
            if (form.ShowDialog(this) != DialogResult.OK || list.SelectedItem is not ClientLineChoice choice) return;
            line = choice.Line;
        }
        // Starts the virtual incoming call on the chosen line, addressed to this client by name.
        StartVirtualCtiCall(line, client.Name);
    }
}
