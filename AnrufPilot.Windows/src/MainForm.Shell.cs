/*
 * Builds the main window's frame and its navigation, switches pages, and provides the small
 * builders that page code uses to fill the content area. BuildShell lays out a two-by-two grid
 * with a brand label, a header, a sidebar and a scrolling content panel, then calls
 * BuildNavigation. Navigate commits open grid edits, empties the content panel, runs one page
 * builder, redraws the sidebar to highlight the new page and calls Fit. Resize events route to
 * FitNavigation for the sidebar and to Fit for the content. The row, button and grid builders
 * connect each control's change event to a callback supplied by the page.
 */
using System.Drawing;
using System.Text.Json;
using AnrufPilot.Core;

namespace AnrufPilot.Windows;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Places the reused fields status, tapiStatus, connect, sidebar and content into a new grid.
    /// Controls.Clear removes whatever the form held before.
    /// </summary>
    void BuildShell()
    {
        Controls.Clear();
        // The brand label goes top-left, the header top-right, the sidebar bottom-left and the
        // content bottom-right. The 280 and 82 are only starting sizes; FitNavigation overwrites
        // both.
        var outer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 280));
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(outer);
        // FitNavigation returns early while shell is null, so the sidebar is sized only after this
        // assignment.
        shell = outer;
        outer.Margin = Padding.Empty; outer.Padding = Padding.Empty;
        // The sidebar's width limit depends on the window's client width, so resizing the window
        // refits the navigation.
        outer.Resize += (_, _) => FitNavigation();
        var brand = new Label { Text = "FL  AnrufPilot", Font = new("Segoe UI", 11, FontStyle.Bold), AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill, Padding = new(18, 0, 0, 0), BackColor = card, ForeColor = accent };
        outer.Controls.Add(brand, 0, 0);
        var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, BackColor = card, Padding = new(16, 10, 20, 10) };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var indicators = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill };
        status.Text = "Telefonie noch nicht verbunden"; status.AutoSize = false; status.AutoEllipsis = true; status.ForeColor = muted;
        tapiStatus.Text = "TAPI nicht verbunden"; tapiStatus.AutoSize = false; tapiStatus.AutoEllipsis = true; tapiStatus.ForeColor = muted; tapiStatus.Font = new("Segoe UI", 9);
        indicators.Controls.Add(status); indicators.Controls.Add(tapiStatus);
        top.Controls.Add(indicators, 0, 0);
        // Both labels have AutoSize off and are sized by hand to the panel width minus 6 (at least
        // 30) and one text line plus 4 pixels. Long messages end in an ellipsis instead of
        // wrapping.
        indicators.Resize += (_, _) => { foreach (var item in new Label[] { status, tapiStatus }) item.Size = new(Math.Max(30, indicators.ClientSize.Width - 6), TextRenderer.MeasureText("Ag", item.Font).Height + 4); };
        top.Controls.Add(Button("Speichern", () => { Save(); status.Text = "Einstellungen gespeichert"; }), 1, 0);
        // One button both starts and stops. The running flag decides whether a click calls Stop or
        // passes Start to Run.
        connect.Text = "Telefonie starten"; StyleButton(connect, true); connect.Click += async (_, _) => { if (running) Stop(); else await Run(Start); };
        top.Controls.Add(connect, 2, 0);
        outer.Controls.Add(top, 1, 0);
        sidebar.Dock = DockStyle.Fill; sidebar.BackColor = card; sidebar.FlowDirection = FlowDirection.TopDown; sidebar.WrapContents = false; sidebar.AutoScroll = true; sidebar.Padding = new(8, 10, 8, 8);
        // A scroll bar appearing or disappearing changes the sidebar's client width, so the
        // buttons are measured again.
        sidebar.Resize += (_, _) => FitNavigation();
        outer.Controls.Add(sidebar, 0, 1);
        content.Dock = DockStyle.Fill; content.Padding = new(16, 12, 16, 18); content.FlowDirection = FlowDirection.TopDown; content.WrapContents = false; content.AutoScroll = true;
        content.Resize += (_, _) => Fit();
        outer.Controls.Add(content, 1, 1);
        BuildNavigation();
    }
    private void BuildNavigation()
    {
        sidebar.SuspendLayout();
        // Works on an array copy, because removing items while enumerating the live collection
        // fails. Removed buttons are disposed because removal alone does not dispose them.
        foreach (var old in sidebar.Controls.Cast<Control>().ToArray()) { sidebar.Controls.Remove(old); old.Dispose(); }
        // Einstellungen is listed even when its entry is not Visible, so that page always stays
        // reachable.
        foreach (var item in edit.Navigation.Where(n => n.Visible || n.Key == "Einstellungen"))
        {
            var b = Button(item.Label, () => Navigate(item.Key));
            // Button turned auto-size on through StyleButton. It is switched off here so that
            // FitNavigation alone sets width and height.
            b.AutoSize = false; b.AutoEllipsis = false; b.MinimumSize = Size.Empty;
            b.Padding = new(Px(10), Px(5), Px(10), Px(5)); b.Margin = new(0, 0, 0, Px(4));
            b.TextAlign = ContentAlignment.MiddleLeft; b.UseCompatibleTextRendering = false;
            b.BackColor = item.Key == page ? accent : card; b.ForeColor = item.Key == page ? Color.White : ink;
            b.FlatAppearance.BorderSize = item.Key == page ? 0 : 1;
            sidebar.Controls.Add(b);
        }
        // This footer label is also sized by FitNavigation, because that loop covers every sidebar
        // control.
        sidebar.Controls.Add(new Label { Text = "TORDAREX LABS · 1.10.22", ForeColor = muted, AutoSize = false, Padding = new(Px(8), Px(10), 0, 0), Margin = Padding.Empty });
        // Passing false skips an immediate layout pass; FitNavigation sizes the controls and then
        // lays them out.
        sidebar.ResumeLayout(false);
        FitNavigation();
    }

    private void FitNavigation()
    {
        // Changing the column width and the control sizes raises Resize on shell and sidebar, and
        // those handlers call back here. layingOut turns the nested calls into no-ops, and finally
        // clears it even if measuring throws.
        if (layingOut || shell == null || sidebar.IsDisposed) return;
        layingOut = true;
        try
        {
            // The ideal width is the widest label plus Px(58), but never below Px(250). An empty
            // Navigation falls back to Px(270).
            int idealWidth = Math.Max(Px(250), edit.Navigation
                .Select(n => TextRenderer.MeasureText(n.Label, Font).Width + Px(58)).DefaultIfEmpty(Px(270)).Max());
            // The width is capped at 38% of the client width, clamped between Px(250) and Px(380).
            // At 1000 pixels wide, round(380) is 380. At 600, the result of 228 is raised to
            // Px(250). At 1500, the result of 570 is cut to Px(380).
            int adaptiveMax = Math.Max(Px(250), Math.Min(Px(380), (int)Math.Round(ClientSize.Width * .38)));
            // The smaller value wins, so very long labels wrap onto more lines instead of pushing
            // the sidebar past the cap.
            shell.ColumnStyles[0].Width = Math.Min(idealWidth, adaptiveMax);
            // Leaves room for two stacked "Ag" lines (status and tapiStatus) plus Px(20) for the
            // header's vertical padding.
            shell.RowStyles[0].Height = Math.Max(Px(66), TextRenderer.MeasureText("Ag", Font).Height * 2 + Px(20));
            int scrollbarWidth = sidebar.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0;
            // The scroll bar's width is subtracted only while it is visible, so buttons widen
            // again once it disappears.
            int available = Math.Max(Px(210), sidebar.ClientSize.Width - sidebar.Padding.Horizontal - scrollbarWidth - Px(4));
            foreach (Control c in sidebar.Controls)
            {
                c.Width = available;
                // Measures with word wrap at the width the text really gets. NoPrefix measures "&"
                // literally, matching UseMnemonic being off.
                var size = TextRenderer.MeasureText(c.Text, c.Font, new Size(Math.Max(20, available - c.Padding.Horizontal - 4), int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                c.Height = Math.Max(Px(36), size.Height + c.Padding.Vertical + Px(6));
            }
            // Clears any fixed scroll range so the scrollable area follows the controls just
            // sized.
            sidebar.AutoScrollMinSize = Size.Empty;
            sidebar.PerformLayout();
        }
        finally { layingOut = false; }
    }

    private void Navigate(string key)
    {
        // Runs before the content controls are disposed; otherwise edits still open in a grid
        // would be lost.
        CommitGrids();
        page = key;
        content.SuspendLayout();
        foreach (Control c in content.Controls.Cast<Control>().ToArray()) { content.Controls.Remove(c); c.Dispose(); }
        // Drops references to the grids that were just disposed. Each page builder sets again the
        // ones its page creates.
        liveGrid = ordersGrid = monitorGrid = connectionGrid = null; summary = monitorSummary = null;
        // Any unmatched key shows the dashboard, while page keeps the key as given.
        switch (key)
        {
            case "Live-Monitor": LiveMonitor(); break;
            case "CTI Server": CtiServerPage(); break;
            case "Anschluss-Assistent": ConnectionWizard(); break;
            case "E-Mail & Aufnahmen": CommunicationsPage(); break;
            case "Einrichtung": Setup(); break;
            case "Fragen & Befehle": AssistantAutomationPage(); break;
            case "Kontakte & Gespräche": ContactsAndConversationsPage(); break;
            case "Stimmen & Lokal": LocalPage(); break;
            case "Lizenz & Module": LicensePage(); break;
            case "Rechtliches": LegalPage(); break;
            case "Rückrufe": CallbacksPage(); break;
            case "Ansagen": Announcements(); break;
            case "Zeitpläne": Schedules(); break;
            case "Abläufe": Flows(); break;
            case "KI & Wissen": Knowledge(); break;
            case "Aufträge": Orders(); break;
            case "Verlauf": History(); break;
            case "Einstellungen": Preferences(); break;
            default: Dashboard(); break;
        }
        // BuildNavigation comes after page changes so the new entry is highlighted. Widths are
        // fixed by Fit only after layout resumes, and RefreshLive then fills the page.
        BuildNavigation(); content.ResumeLayout(true); Fit(); RefreshLive();
    }
    private void Fit()
    {
        // The scroll bar width is always subtracted so widths do not jump when it appears.
        // Example: 1000 wide with 32 padding and a 17-pixel bar gives 1000 − 32 − 17 − 6 = 945.
        int w = Math.Max(100, content.ClientSize.Width - content.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 6);
        foreach (Control c in content.Controls)
        {
            int max = Math.Max(100, w - c.Margin.Horizontal);
            // The minimum is cleared first so the new maximum never meets an older, wider minimum.
            // A height of 0 leaves height unlimited, so auto-size labels wrap to the fixed width
            // and grow downward.
            if (c.AutoSize) { c.MinimumSize = Size.Empty; c.MaximumSize = new Size(max, 0); c.MinimumSize = new Size(max, 0); }
            c.Width = max;
        }
    }
    /// <summary>
    /// UseMnemonic off shows "&amp;" in titles as a literal character.
    /// </summary>
    private void Title(string title, string subtitle) { Add(new Label { Text = title, UseMnemonic = false, AutoSize = true, Font = new Font("Segoe UI", 18, FontStyle.Bold), Margin = new(0, 0, 0, 5) }); Note(subtitle); }
    private void Note(string text) => Add(new Label { Text = text, UseMnemonic = false, AutoSize = true, ForeColor = muted, MaximumSize = new(1050, 0), Margin = new(0, 0, 0, 18) });
    /// <summary>
    /// Returns the control with its own type so the caller can keep configuring it.
    /// </summary>
    private T Add<T>(T control) where T : Control { content.Controls.Add(control); return control; }
    /// <summary>
    /// The card is added to content at once, so Fit gives it the page width. Callers put their rows
    /// into the returned panel.
    /// </summary>
    private FlowLayoutPanel Group(string title)
    {
        var group = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = card, Padding = new(18), Margin = new(0, 0, 0, 16) };
        group.Controls.Add(new Label { Text = title, AutoSize = true, Font = new Font("Segoe UI", 11, FontStyle.Bold), Margin = new(0, 0, 0, 12) });
        // Stretches each child to the card's inner width (at least 200), less that child's
        // margins, with a floor of 100. Auto-size children get a fixed width so text wraps inside
        // the card.
        group.SizeChanged += (_, _) => { int available = Math.Max(200, group.ClientSize.Width - group.Padding.Horizontal); foreach (Control c in group.Controls) { int max = Math.Max(100, available - c.Margin.Horizontal); if (c.AutoSize) { c.MinimumSize = new(max, 0); c.MaximumSize = new(max, 0); } c.Width = max; } };
        Add(group); return group;
    }
    /// <summary>
    /// Like the other row builders, this returns the row unattached; the caller adds it to a group.
    /// </summary>
    private Control Field(string label, string value, Action<string> update, bool secret = false, bool multi = false)
    {
        var row = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new(0, 4, 0, 6) };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        row.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new(0, 6, 12, 0), Dock = DockStyle.Fill }, 0, 0);
        // Multiline comes before the password mask: Mono clears the mask when Multiline is set after it.
        var box = new TextBox { Text = value, Dock = DockStyle.Fill, Multiline = multi, UseSystemPasswordChar = secret, Height = multi ? 100 : 31, ScrollBars = multi ? ScrollBars.Vertical : ScrollBars.None, BorderStyle = BorderStyle.FixedSingle, BackColor = background, ForeColor = ink, Margin = new(0, 3, 0, 3) };
        // The handler is attached after the initial Text is set, so showing the stored value does
        // not call update. Each later change passes the full current text.
        box.TextChanged += (_, _) => update(box.Text); row.Controls.Add(box, 1, 0); return row;
    }
    private Control Number(string label, decimal value, decimal min, decimal max, Action<decimal> update, int decimals = 0)
    {
        var row = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new(0, 5, 0, 5) };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        row.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new(0, 4, 12, 0) }, 0, 0);
        // Minimum and Maximum are assigned before Value, and Value is clamped, so an out-of-range
        // stored value does not throw. A stored 500 with a maximum of 300 shows 300, but update
        // runs only once the user changes the value.
        var n = new NumericUpDown { Minimum = min, Maximum = max, DecimalPlaces = decimals, Value = Math.Clamp(value, min, max), Width = 160, BackColor = background, ForeColor = ink };
        n.ValueChanged += (_, _) => update(n.Value); row.Controls.Add(n, 1, 0); return row;
    }

    private Control Choice(string label, string value, IEnumerable<string> choices, Action<string> update)
    {
        var row = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new(0, 5, 0, 5) };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        row.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new(0, 4, 12, 0) }, 0, 0);
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        // A value not among the choices leaves nothing selected. A refused choice is reported like a
        // button error; thrown out of the event it would end the program.
        box.Items.AddRange(choices.Cast<object>().ToArray()); box.SelectedItem = value;
        // Only string items reach update, and showing the initial selection calls nothing because
        // the handler is attached afterwards.
        box.SelectedIndexChanged += (_, _) => { if (box.SelectedItem is string s) try { update(s); } catch (Exception ex) { Error(ex); } };
        row.Controls.Add(box, 1, 0); return row;
    }
    private Control Target(string label, string value, Action<string> update)
    {
        var row = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new(0, 5, 0, 5) };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        row.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new(0, 4, 12, 0) }, 0, 0);
        // The empty key comes first, so a stored empty value selects the no-target entry.
        var choices = new List<KeyValuePair<string, string>> { new("", "– kein Ziel –") };
        // The node list is read once here, so nodes added later appear only after the page is
        // built again.
        choices.AddRange(edit.Nodes.Select(n => new KeyValuePair<string, string>(n.Id, n.Name)));
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Value", ValueMember = "Key", DataSource = choices, Dock = DockStyle.Fill };
        // A null selection is reported as the empty string, the same as the no-target entry. The box gets its
        // own binding context, so the list binds and the value is selected now, not reset to the first entry
        // (and written back) when the box is added to the page.
        box.BindingContext = new BindingContext(); box.SelectedValue = value; box.SelectedValueChanged += (_, _) => update(box.SelectedValue?.ToString() ?? "");
        row.Controls.Add(box, 1, 0); return row;
    }
    private CheckBox Check(string label, bool value, Action<bool> update)
    {
        var box = new CheckBox { Text = label, Checked = value, AutoSize = true, Margin = new(0, 8, 0, 8) };
        // Checked is set before the handler is attached, so update runs only on user changes.
        box.CheckedChanged += (_, _) => update(box.Checked); return box;
    }
    private Button Button(string text, Action action, bool primary = false)
    {
        var b = new Button { Text = text };
        StyleButton(b, primary);
        // An exception from the action goes to Error instead of leaving the click event.
        b.Click += (_, _) => { try { action(); } catch (Exception ex) { Error(ex); } };
        return b;
    }
    private Button AsyncButton(string text, Func<Task> action, bool primary = false)
    {
        var b = new Button { Text = text };
        StyleButton(b, primary);
        // The button is disabled while the task runs so repeated clicks cannot start it twice. The
        // action may navigate away and dispose the button, so re-enabling is skipped in that case.
        b.Click += async (_, _) => { b.Enabled = false; try { await Run(action); } finally { if (!b.IsDisposed) b.Enabled = true; } };
        return b;
    }
    private void StyleButton(Button b, bool primary)
    {
        b.UseMnemonic = false;
        b.AutoSize = true;
        b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        b.MinimumSize = new(Px(100), Px(32));
        b.Padding = new(Px(9), Px(4), Px(9), Px(4));
        // Primary buttons use accent for fill and border. Others use the card colour with a
        // grey-blue border.
        b.Margin = new(3, 3, 3, 5); b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = primary ? accent : Color.FromArgb(180, 200, 208);
        b.BackColor = primary ? accent : card; b.ForeColor = primary ? Color.White : ink; b.Cursor = Cursors.Hand;
    }
    private FlowLayoutPanel Actions(params Control[] controls)
    {
        // The panel wraps its buttons onto further lines once Fit or Group fixes its width.
        var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new(0, 3, 0, 10) };
        panel.Controls.AddRange(controls); return panel;
    }
    private DataGridView Grid<T>(IList<T> list, params (string, string)[] columns)
    {
        // The BindingList wraps the given list, so grid edits change the caller's items directly.
        var g = new DataGridView { AutoGenerateColumns = false, DataSource = new System.ComponentModel.BindingList<T>(list), AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells, Height = 320, BackgroundColor = card, BorderStyle = BorderStyle.None, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithoutHeaderText, Margin = new(0, 8, 0, 12), EnableHeadersVisualStyles = false };
        g.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = accent, ForeColor = Color.White, Font = new Font("Segoe UI", 10, FontStyle.Bold), Padding = new(4, 7, 4, 7), WrapMode = DataGridViewTriState.True };
        g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        g.DefaultCellStyle = new DataGridViewCellStyle { Font = Font, BackColor = card, ForeColor = ink, SelectionBackColor = Color.FromArgb(209, 237, 237), SelectionForeColor = Color.FromArgb(20, 45, 55), Padding = OnMono ? Padding.Empty : new(5), WrapMode = DataGridViewTriState.True };
        foreach (var (name, label) in columns)
        {
            // Each name must be a public property of T, or the lookup yields null and this line
            // throws. Bool properties get a checkbox column.
            DataGridViewColumn column = typeof(T).GetProperty(name)!.PropertyType == typeof(bool)
                ? new DataGridViewCheckBoxColumn() : new DataGridViewTextBoxColumn();
            column.Name = name; column.DataPropertyName = name; column.HeaderText = label; column.MinimumWidth = 55;
            g.Columns.Add(column);
        }
        // A value the cell cannot convert is reported in the status line instead of raising an
        // exception dialog.
        g.DataError += (_, e) => { e.ThrowException = false; status.Text = "Eingabe prüfen: " + (e.Exception?.Message ?? "Ungültiger Wert"); };
        // Commits the cell as soon as it turns dirty, so a checkbox toggle reaches the bound item
        // without leaving the cell.
        g.CurrentCellDirtyStateChanged += (_, _) => { if (g.IsCurrentCellDirty) g.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        return g;
    }
    /// <summary>
    /// Reaches grids at any depth under content through Find, including those inside groups.
    /// Navigate calls this before disposing the page.
    /// </summary>
    private void CommitGrids()
    {
        // EndCurrentEdit also finishes an edit still open on the currency manager of the bound
        // list. A row just removed from the list can leave the position past its end, which Mono
        // refuses ("list position"), so such a manager has nothing left to commit.
        foreach (var grid in Find<DataGridView>(content)) { grid.EndEdit(); if (grid.DataSource != null && BindingContext?[grid.DataSource] is { } manager && manager.Position < manager.Count) manager.EndCurrentEdit(); }
    }
    private static IEnumerable<T> Find<T>(Control root) where T : Control
    {
        // Walks depth-first in pre-order and also searches inside the controls that match.
        foreach (Control c in root.Controls) { if (c is T match) yield return match; foreach (var child in Find<T>(c)) yield return child; }
    }
}
