/*
 * Immutable value carrying one line event: its time, device number and descriptive text fields.
 */
using System;

namespace AnrufPilot.TapiMonitor;

/// <summary>
/// Positional record, so events with identical field values compare equal.
/// </summary>
internal sealed record TapiEvent(
    DateTime Time,
    uint Device,
    string LineName,
    string Message,
    string State,
    string Caller,
    string Called,
    string Redirecting,
    string Details);
