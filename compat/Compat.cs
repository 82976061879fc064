// Small stand-ins for two .NET 6 types that net48 lacks and no served package provides.
// Linked into the projects that use them (see PLATFORM.md); internal, so each project keeps its own copy.
using System.Globalization;

namespace System
{
    /// <summary>
    /// Stores the time of day as a single TimeSpan, so equality, ordering and hashing all compare
    /// that one value. The default value is midnight.
    /// </summary>
    internal readonly struct TimeOnly : IComparable<TimeOnly>, IEquatable<TimeOnly>
    {
        private readonly TimeSpan time;
        public TimeOnly(int hour, int minute) : this(new TimeSpan(hour, minute, 0)) { }
        private TimeOnly(TimeSpan time) => this.time = time;
        public int Hour => time.Hours;
        public int Minute => time.Minutes;
        /// <summary>
        /// Keeps only TimeOfDay and drops the date: a DateTime at 14:05:30 on any day gives
        /// 14:05:30.
        /// </summary>
        public static TimeOnly FromDateTime(DateTime value) => new(value.TimeOfDay);
        /// <summary>
        /// Parses with the invariant culture and no styles, so "14:05" with format "HH:mm" gives
        /// 14:05. On failure the result is default, which is midnight, so callers must check the
        /// return value.
        /// </summary>
        public static bool TryParseExact(string? text, string format, out TimeOnly result)
        {
            var ok = DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value);
            result = ok ? FromDateTime(value) : default;
            return ok;
        }
        public int CompareTo(TimeOnly other) => time.CompareTo(other.time);
        public bool Equals(TimeOnly other) => time == other.time;
        public override bool Equals(object? obj) => obj is TimeOnly other && Equals(other);
        public override int GetHashCode() => time.GetHashCode();
        /// <summary>
        /// Formats through a DateTime on today's date so that the HH:mm pattern applies. Seconds
        /// are dropped, so 14:05:30 prints as 14:05 even though it compares greater than 14:05.
        /// </summary>
        public override string ToString() => DateTime.Today.Add(time).ToString("HH:mm", CultureInfo.InvariantCulture);
        public static bool operator <(TimeOnly a, TimeOnly b) => a.time < b.time;
        public static bool operator >(TimeOnly a, TimeOnly b) => a.time > b.time;
        public static bool operator <=(TimeOnly a, TimeOnly b) => a.time <= b.time;
        public static bool operator >=(TimeOnly a, TimeOnly b) => a.time >= b.time;
        public static bool operator ==(TimeOnly a, TimeOnly b) => a.time == b.time;
        public static bool operator !=(TimeOnly a, TimeOnly b) => a.time != b.time;
    }
}

namespace System.Threading
{
    /// <summary>A timer whose ticks are awaited one at a time; missed ticks collapse into one.</summary>
    internal sealed class PeriodicTimer : IDisposable
    {
        private readonly Timer timer;
        private readonly object gate = new();
        /// <summary>
        /// waiter is the one pending WaitForNextTickAsync task.
        /// </summary>
        private TaskCompletionSource<bool>? waiter;
        /// <summary>
        /// ticked records a tick that arrived while nobody was waiting, so several such ticks leave
        /// a single true.
        /// </summary>
        private bool ticked, disposed;

        /// <summary>
        /// The timer fires every period from construction onward, on a thread-pool thread, whether
        /// or not anyone is waiting. Each firing goes through Signal.
        /// </summary>
        public PeriodicTimer(TimeSpan period) => timer = new Timer(_ => Signal(true), null, period, period);

        public Task<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
        {
            lock (gate)
            {
                if (disposed) return Task.FromResult(false);
                if (ticked) { ticked = false; return Task.FromResult(true); }
                // RunContinuationsAsynchronously keeps the awaiting code from running inline
                // inside Signal, on the timer thread, while gate is still held.
                var current = waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // A cancelled token completes the pending task as cancelled.
                if (cancellationToken.CanBeCanceled) cancellationToken.Register(() => current.TrySetCanceled());
                return current.Task;
            }
        }

        private void Signal(bool tick)
        {
            lock (gate)
            {
                if (waiter != null) { var w = waiter; waiter = null; w.TrySetResult(tick); }
                else if (tick) ticked = true;
            }
        }

        public void Dispose()
        {
            // disposed is set first so that any later wait returns false at once. After the timer
            // stops, Signal(false) ends a pending wait with false rather than leaving it hanging.
            lock (gate) disposed = true;
            timer.Dispose();
            Signal(false);
        }
    }
}
