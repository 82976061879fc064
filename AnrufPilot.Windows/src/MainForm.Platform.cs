using System.Reflection;

namespace AnrufPilot.Windows;

/// <summary>
/// Where Mono's WinForms differs. Control.DeviceDpi and Form.DpiChanged exist in the .NET Framework 4.7+
/// WinForms but not in Mono's; both are reached by reflection, so the window also starts where they are
/// missing (there the screen counts as 96 DPI).
/// </summary>
internal sealed partial class MainForm
{
    /// <summary>
    /// Mono draws no text at all in a grid cell whose style has padding.
    /// </summary>
    private static readonly bool OnMono = Type.GetType("Mono.Runtime") is not null;
    private static readonly PropertyInfo? deviceDpiProperty = typeof(Control).GetProperty("DeviceDpi");
    private new int DeviceDpi => deviceDpiProperty?.GetValue(this) is int dpi && dpi > 0 ? dpi : 96;
    private void WhenDpiChanges(Action action)
    {
        if (typeof(Form).GetEvent("DpiChanged") is not { EventHandlerType: { } type } dpiChanged) return;
        EventHandler handler = (_, _) => action();
        dpiChanged.AddEventHandler(this, Delegate.CreateDelegate(type, handler.Target, handler.Method));
    }
}
