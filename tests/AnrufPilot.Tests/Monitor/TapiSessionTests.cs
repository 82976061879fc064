/*
 * Checks that a ring written to the TAPI control file reaches TapiSession's Event as two events:
 * the new-call notice and the offering call state. Each event must carry the caller number, the
 * device and the line name.
 */
using System.Collections.Concurrent;
using AnrufPilot.TapiMonitor;
using Xunit;

namespace AnrufPilot.Tests.Monitor;

// TapiSession of the raw monitor (001) on the libtapi32.so stand-in; a ring is injected through its control file.
public class TapiSessionTests
{
    [Fact]
    public void InjectedRingBecomesEventsWithCallerNumber()
    {
        var control = Path.GetTempFileName();
        var old = Environment.GetEnvironmentVariable("TAPI32_CONTROL");
        // The variable is set before TapiSession is created. It is restored in finally, together
        // with deleting the control file.
        Environment.SetEnvironmentVariable("TAPI32_CONTROL", control);
        var events = new BlockingCollection<TapiEvent>();
        var session = new TapiSession();
        try
        {
            session.Event += events.Add;
            var line = session.EnumerateLines()[1];
            session.Start(new[] { 1u }, owner: false);
            File.AppendAllText(control, "ring 1 030123456 21\n");
            // Each take waits up to 5 s. If fewer than two events arrive, seen stays short and the
            // assertions fail instead of the test hanging.
            var seen = new List<TapiEvent>();
            while (seen.Count < 2 && events.TryTake(out var e, 5000)) seen.Add(e);
            Assert.Equal(new[] { "LINE_APPNEWCALL", "LINE_CALLSTATE" }, seen.Select(e => e.Message));
            Assert.All(seen, e => { Assert.Equal("030123456", e.Caller); Assert.Equal(1u, e.Device); Assert.Equal(line.Name, e.LineName); });
            Assert.Equal("OFFERING/Klingelt", seen[1].State);
        }
        finally { session.Dispose(); Environment.SetEnvironmentVariable("TAPI32_CONTROL", old); File.Delete(control); }
    }
}
