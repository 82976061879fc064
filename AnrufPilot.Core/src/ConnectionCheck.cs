/*
 * Outcome of one named connection-test step, with its state and a detail text.
 */
namespace AnrufPilot.Core;

public sealed record ConnectionCheck(string Step, CheckState State, string Detail);
