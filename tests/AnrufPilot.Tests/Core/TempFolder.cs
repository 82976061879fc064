using AnrufPilot.Core;

namespace AnrufPilot.Tests.Core;

// A data folder that is removed afterwards; the repository stores plain JSON (identity protection).
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "anrufpilot-" + Guid.NewGuid().ToString("N"));
    public Repository Repository() => new(Path, x => x, x => x);
    // A call that has just ended may still be writing its record, so a busy folder is retried once and then left.
    public void Dispose()
    {
        for (var attempt = 0; attempt < 2; attempt++)
            try { Directory.Delete(Path, true); return; }
            catch (DirectoryNotFoundException) { return; }
            catch (IOException) { Thread.Sleep(300); }
    }
}
