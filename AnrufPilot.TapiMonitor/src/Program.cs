namespace AnrufPilot.TapiMonitor;

/// <summary>
/// Started by the main program from TapiMonitor/x64 or TapiMonitor/x86, without arguments.
/// </summary>
internal static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MonitorForm());
    }
}
