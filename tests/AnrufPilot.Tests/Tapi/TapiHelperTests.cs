/*
 * Runs the TAPI helper through TapiBridge. One bridge only lists the lines; a second then monitors
 * device 1, receives a ring written to the control file, answers it and sees the call become
 * connected. Call and Operation events share one queue, from which Next takes the first event of
 * the wanted type.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using AnrufPilot.Windows;
using Xunit;

namespace AnrufPilot.Tests.Tapi;

// The TAPI helper (004, Tapi64/SelriRen.Tapi.exe) driven by 003's TapiBridge on the libtapi32.so stand-in;
// the ring is injected through the stand-in's control file.
public class TapiHelperTests
{
    [Fact]
    public async Task InjectedRingBecomesCallEventAndIsAnswered()
    {
        var control = Path.GetTempFileName();
        var old = Environment.GetEnvironmentVariable("TAPI32_CONTROL");
        Environment.SetEnvironmentVariable("TAPI32_CONTROL", control);
        var events = new BlockingCollection<JsonElement>();
        var bridge = new TapiBridge(false);
        try
        {
            // The listing bridge is disposed before the monitoring bridge starts. Its list must
            // include device 1 with a non-empty name.
            using (var listing = new TapiBridge(false))
                Assert.Contains(await listing.ListAsync(TimeSpan.FromSeconds(20)), x => x.DeviceId == 1 && x.Name.Length > 0);
            bridge.Call += events.Add;
            bridge.Operation += events.Add;
            await bridge.StartAsync(new[] { 1 });
            File.AppendAllText(control, "ring 1 030123456 name=Erika Muster\n");
            var ring = Next(events, "call");
            Assert.Equal(("Klingelt", "Eingehend", "030123456", 1), (ring.GetProperty("stateName").GetString(), ring.GetProperty("direction").GetString(), ring.GetProperty("caller").GetString(), ring.GetProperty("device").GetInt32()));
            var call = ring.GetProperty("call").GetString()!;
            // The call id from the ring event is the one Answer uses and both later events must
            // refer to.
            bridge.Answer(call);
            var reply = Next(events, "answer_success");
            Assert.Equal((call, 0), (reply.GetProperty("call").GetString(), reply.GetProperty("result").GetInt32()));
            var connected = Next(events, "call");
            Assert.Equal(("Verbunden", call, "030123456"), (connected.GetProperty("stateName").GetString(), connected.GetProperty("call").GetString(), connected.GetProperty("connected").GetString()));
        }
        finally { bridge.Dispose(); Environment.SetEnvironmentVariable("TAPI32_CONTROL", old); File.Delete(control); }
    }

    /// <summary>
    /// Waits up to 10 s per event and discards events of other types. Events must therefore be
    /// requested in the order they arrive: a connected call event sent before answer_success would
    /// be skipped.
    /// </summary>
    static JsonElement Next(BlockingCollection<JsonElement> events, string type)
    {
        while (events.TryTake(out var e, 10000)) if (e.GetProperty("type").GetString() == type) return e;
        throw new TimeoutException("no " + type);
    }
}
