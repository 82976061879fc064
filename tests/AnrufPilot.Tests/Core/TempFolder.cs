using AnrufPilot.Core;

namespace AnrufPilot.Tests.Core;

// A data folder that is removed afterwards; the repository stores plain JSON (identity protection).
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "anrufpilot-" + Guid.NewGuid().ToString("N"));
    public Repository Repository() => new(Path, x => x, x => x);
    public void Dispose() { try { Directory.Delete(Path, true); } catch (DirectoryNotFoundException) { } }
}
