/*
 * Runs each window test on a fresh STA thread that opens a Repository, shows MainForm and then
 * calls the test on that same UI thread. A 50 ms WinForms timer logs modal dialogs and either
 * hands them to the test or closes them while the test is blocked inside them. The helpers reach
 * MainForm's private members by reflection and find controls by walking the content panel. The
 * static current host, the data directory variable and the patched synchronization context are
 * process-wide, so window tests form one collection that never runs in parallel.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;
using AnrufPilot.Core;
using AnrufPilot.Windows;

namespace AnrufPilot.Tests.Windows;

[CollectionDefinition("window", DisableParallelization = true)]
public sealed class WindowCollection { }

/// <summary>
/// Runs a test on its own STA thread with the main window shown over a data folder (fresh unless given).
/// Every other window that opens (message boxes, dialogs) is handed to <see cref="OnDialog"/>, which may fill
/// and confirm it; unhandled dialogs are closed. Their captions and UI-thread exceptions are collected in
/// <see cref="Dialogs"/> and <see cref="Errors"/>.
/// </summary>
internal sealed class WindowHost
{
    static WindowHost()
    {
        // Program.DataDirectory follows LocalApplicationData, which Mono takes from XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "ap-window-tests-" + Environment.ProcessId));
        // UI-thread exceptions go to whichever host is running; when none is running, they are
        // dropped.
        Application.ThreadException += (_, e) => current?.Errors.Add(e.Exception.ToString());
    }
    private static WindowHost? current;
    public MainForm Form = null!;
    public Repository Repo = null!;
    public readonly List<string> Dialogs = [], Errors = [];
    public Func<Form, bool>? OnDialog;

    /// <summary>
    /// Settings are encrypted for the current user with DPAPI, and a later run over the same folder
    /// must decrypt them again.
    /// </summary>
    public static Repository OpenRepository(string folder) => new(folder,
        b => ProtectedData.Protect(b, null, DataProtectionScope.CurrentUser), b => ProtectedData.Unprotect(b, null, DataProtectionScope.CurrentUser));

    public static string NewFolder() { var f = Path.Combine(Path.GetTempPath(), "ap-window-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(f); return f; }

    public static void Run(Action<WindowHost> test, string? folder = null)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            var host = current = new WindowHost();
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            var watcher = new System.Windows.Forms.Timer { Interval = 50 };
            // The timer also ticks inside a dialog's own modal loop, so it can close the dialog
            // while the test's click is still waiting in ShowDialog.
            watcher.Tick += (_, _) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != host.Form && f.Visible && f.Modal).ToArray())
                {
                    // msgbox_text is read only when the form has that private field, so message
                    // boxes also log their text while other dialogs log just the caption.
                    host.Dialogs.Add(f.Text + ": " + (f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) ?? ""));
                    // Unless OnDialog reports the dialog as handled, setting DialogResult closes
                    // it as cancelled. A handled dialog that stays open is logged again on every
                    // tick.
                    if (host.OnDialog?.Invoke(f) != true) f.DialogResult = DialogResult.Cancel;
                }
            };
            try
            {
                // Mono's WindowsFormsSynchronizationContext posts through one static control made on the first UI
                // thread; once that test's thread has ended, awaits on later threads would never continue.
                var invoker = new Control(); invoker.CreateControl();
                typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, invoker);
                host.Repo = OpenRepository(folder ?? NewFolder());
                host.Form = new MainForm(host.Repo, http);
                host.Form.Show();
                watcher.Start();
                Pump();
                test(host);
            }
            catch (Exception ex) { failure = ex; }
            finally
            {
                watcher.Stop();
                // Exit is invoked even after a failure. Its exception is kept only when the test
                // passed, so the first failure is the one reported.
                try { host.Call("Exit"); Pump(); } catch (Exception ex) { failure ??= ex; }
                current = null;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        if (!thread.Join(TimeSpan.FromMinutes(2))) throw new TimeoutException("Fenster-Test hängt.");
        // The failure is raised again as text because the original exception was thrown on the
        // window thread.
        if (failure is not null) throw new Xunit.Sdk.XunitException(failure.ToString());
    }

    public void AssertClean() => Assert.True(Dialogs.Count + Errors.Count == 0, string.Join("\n", Dialogs.Concat(Errors)));

    /// <summary>
    /// Five rounds of DoEvents with 20 ms sleeps, about 100 ms in all, so timer ticks and posted
    /// continuations get to run.
    /// </summary>
    public static void Pump() { for (int i = 0; i < 5; i++) { Application.DoEvents(); Thread.Sleep(20); } }

    public object? Call(string name, params object[] args)
    {
        // Unwrapping TargetInvocationException lets a failing MainForm method surface as its own
        // exception. The name must match exactly one non-public instance method.
        try { return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Form, args); }
        catch (TargetInvocationException ex) when (ex.InnerException is not null) { throw ex.InnerException; }
    }
    public T Get<T>(string field) => (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form)!;
    public Settings Edit => Get<Settings>("edit");
    public Control Content => Get<FlowLayoutPanel>("content");

    public void Open(string page) { Call("Navigate", page); Pump(); }

    public static IEnumerable<T> All<T>(Control root) where T : Control
    {
        // The walk is depth first, with each parent before its children, in Controls order. The
        // indices used by Grid and Click follow this order.
        foreach (Control c in root.Controls) { if (c is T t) yield return t; foreach (var x in All<T>(c)) yield return x; }
    }
    public T Find<T>(Func<T, bool> match) where T : Control => All<T>(Content).First(match);
    public void Click(string text, Control? root = null) { All<Button>(root ?? Content).First(b => b.Text == text).PerformClick(); Pump(); }
    public DataGridView Grid(int index = 0) => All<DataGridView>(Content).ElementAt(index);
    /// <summary>
    /// Hidden cells cannot be made current, so the first visible cell of the row is used.
    /// </summary>
    public void Select(DataGridView grid, int row) { grid.CurrentCell = grid.Rows[row].Cells.Cast<DataGridViewCell>().First(c => c.Visible); Pump(); }
    /// <summary>The input of the Field/Choice/Target row labelled so.</summary>
    public T In<T>(string label) where T : Control => All<TableLayoutPanel>(Content).First(r => r.Controls.OfType<Label>().Any(l => l.Text == label)).Controls.OfType<T>().First();
    public void Type(string label, string text) { In<TextBox>(label).Text = text; Pump(); }
    public void Choose(string label, string item) { In<ComboBox>(label).SelectedItem = item; Pump(); }
    public string Labels() => string.Join("\n", All<Label>(Content).Select(l => l.Text));
}
