/*
 * Builds a two-column editor for an Order. Each row pairs a label with a control preset from the
 * order, and for every control a closure is queued in apply that copies the control's value back.
 * Nothing is written while the user types; only the Übernehmen click runs all queued closures, in
 * the order the rows were added, and then validates the updated order. Because the writes happen
 * before validation, the order keeps the edited values even when validation fails and the user
 * then cancels. Rows must be added in display order, because Row always takes the next free table
 * row.
 */
using AnrufPilot.Core;

namespace AnrufPilot.Windows;

/// <summary>
/// Edits an order in place (the caller passes a copy). "Übernehmen" closes with OK only when Order.Validate
/// reports nothing; otherwise the problems are shown and the dialog stays open.
/// </summary>
internal sealed class OrderDialog : Form
{
    private readonly Order order;
    /// <summary>
    /// Column 0 holds the labels at a fixed 190 pixels and column 1 stretches. AutoScroll lets the
    /// rows scroll when the window is shorter than their total height.
    /// </summary>
    private readonly TableLayoutPanel table = new() { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(14), AutoScroll = true };
    /// <summary>
    /// Holds one write-back closure per editor, added by Field and next to each direct Row call.
    /// They run only when Übernehmen is clicked.
    /// </summary>
    private readonly List<Action> apply = [];

    public OrderDialog(Order order)
    {
        this.order = order;
        Text = "Fahrt prüfen / bearbeiten";
        Size = new Size(640, 640);
        MinimumSize = new Size(560, 560);
        StartPosition = FormStartPosition.CenterParent;
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190)); table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(table);
        Field("Name", order.Name, v => order.Name = v.Trim());
        Field("Rückrufnummer", order.Phone, v => order.Phone = v.Trim());
        Field("Abholung · Straße", order.Pickup.Street, v => order.Pickup.Street = v.Trim());
        Field("Abholung · Hausnummer", order.Pickup.Number, v => order.Pickup.Number = v.Trim());
        Field("Abholung · PLZ", order.Pickup.Zip, v => order.Pickup.Zip = v.Trim());
        Field("Abholung · Ort", order.Pickup.City, v => order.Pickup.City = v.Trim());
        Field("Ziel · Straße", order.Destination.Street, v => order.Destination.Street = v.Trim());
        Field("Ziel · Hausnummer", order.Destination.Number, v => order.Destination.Number = v.Trim());
        Field("Ziel · PLZ", order.Destination.Zip, v => order.Destination.Zip = v.Trim());
        Field("Ziel · Ort", order.Destination.City, v => order.Destination.City = v.Trim());
        // DateTimePicker throws when Value lies below MinimumDateTime, so an unset PickupLocal
        // such as default(DateTime) opens at the current time instead.
        var time = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy HH:mm", Value = order.PickupLocal < DateTimePicker.MinimumDateTime ? DateTime.Now : order.PickupLocal, Dock = DockStyle.Fill };
        Row("Abholzeit", time); apply.Add(() => order.PickupLocal = time.Value);
        // NumericUpDown throws for a Value outside Minimum and Maximum, hence the clamp. A stored
        // 0 shows as 1 and a stored 12 as 8, and pressing Übernehmen then saves that clamped
        // number.
        var passengers = new NumericUpDown { Minimum = 1, Maximum = 8, Value = Math.Clamp(order.Passengers, 1, 8), Width = 90 };
        Row("Personen", passengers); apply.Add(() => order.Passengers = (int)passengers.Value);
        var note = new TextBox { Text = order.Note, Multiline = true, Height = 80, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        Row("Notiz", note); apply.Add(() => order.Note = note.Text.Trim());
        var confirmed = new CheckBox { Text = "Vom Anrufer bestätigt", Checked = order.CallerConfirmed, AutoSize = true };
        // An empty label keeps the check box in the editor column.
        Row("", confirmed); apply.Add(() => order.CallerConfirmed = confirmed.Checked);
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        var ok = new Button { Text = "Übernehmen", AutoSize = true };
        ok.Click += (_, _) =>
        {
            foreach (var a in apply) a();
            // Distinct drops repeated messages, so each problem appears once in the box. Returning
            // leaves the dialog open with the values already written back.
            var problems = order.Validate().Distinct().ToList();
            if (problems.Count > 0) { MessageBox.Show(this, string.Join("\n", problems), "Fahrt prüfen", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Setting DialogResult on the modally shown form closes it, so the dialog only closes
            // with OK when the problem list is empty.
            DialogResult = DialogResult.OK;
        };
        buttons.Controls.Add(ok);
        // This button closes with Cancel without running apply, so the order keeps whatever an
        // earlier failed Übernehmen already wrote.
        buttons.Controls.Add(new Button { Text = "Abbrechen", AutoSize = true, DialogResult = DialogResult.Cancel });
        Row("", buttons);
        // Enter triggers the same click. The note box leaves AcceptsReturn off, so Enter there
        // also submits instead of starting a new line.
        AcceptButton = ok;
    }

    /// <summary>
    /// Binds a text box to one string field. The update callback receives the raw text and does its
    /// own trimming.
    /// </summary>
    private void Field(string label, string value, Action<string> update)
    {
        var box = new TextBox { Text = value, Dock = DockStyle.Fill };
        Row(label, box); apply.Add(() => update(box.Text));
    }

    private void Row(string label, Control control)
    {
        // RowCount++ yields the old count, so the first row is 0 and each call appends exactly one
        // row.
        int row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 8, 0) }, 0, row);
        table.Controls.Add(control, 1, row);
    }
}
