/*
 * Counts server events per ServerCounter value in two lock-free arrays. One holds a running count
 * for the current interval, which each report resets. The other holds a total since start, which
 * is never reset. Increment may be called from any thread, and TakeIntervalReport drains the
 * interval counts and formats both.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;

namespace ObdeDex.Services
{
    /// <summary>
    /// Счётчики внутренних событий (потокобезопасные через <see cref="Interlocked"/>).
    /// </summary>
    public static class ServerCounters
    {
        /// <summary>
        /// Slots are indexed by the enum's integer value, which fits only members numbered
        /// consecutively from 0.
        /// </summary>
        private static readonly int Length = Enum.GetValues(typeof(ServerCounter)).Length;
        private static readonly long[] Interval = new long[Length];
        private static readonly long[] Total = new long[Length];

        /// <summary>Инкремент одного события</summary>
        public static void Increment(ServerCounter counter)
        {
            int i = (int)counter;
            // Values outside the array range are silently ignored rather than throwing.
            if (i < 0 || i >= Length) return;
            Interlocked.Increment(ref Interval[i]);
            Interlocked.Increment(ref Total[i]);
        }

        /// <summary>
        /// Возвращает строку отчёта за интервал,
        /// обнуляет «интервал», оставляя «всего с запуска».
        /// </summary>
        public static string TakeIntervalReport()
        {
            var sb = new StringBuilder();

            for (int i = 0; i < Length; i++)
            {
                // Exchange reads the slot and zeroes it in one step, so a concurrent increment
                // lands in either this interval or the next and is not lost.
                long delta = Interlocked.Exchange(ref Interval[i], 0);
                long sum = Interlocked.Read(ref Total[i]);
                if (delta == 0 && sum == 0) continue;
                if (sb.Length > 0) sb.Append(' ');
                // Three accepted connections since the last report and ten overall produce
                // "acc=+3/10". Counters that are zero in both arrays are skipped.
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0}=+{1}/{2}", GetShortName((ServerCounter)i), delta, sum);
            }

            return sb.Length == 0 ? "нет событий" : sb.ToString();
        }

        private static string GetShortName(ServerCounter counter) =>
            counter switch
            {
                ServerCounter.Accepted => "acc",
                ServerCounter.RejectedByLimit => "rejlimit",
                ServerCounter.Requests => "req",
                ServerCounter.Allowed => "ok",
                ServerCounter.DeniedNoWorkplace => "deny_wp",
                ServerCounter.DeniedByList => "deny_list",
                ServerCounter.Malformed => "bad",
                ServerCounter.SocketTimeout => "sock_timeout",
                ServerCounter.SocketError => "sock_err",
                ServerCounter.Issued => "issued",
                ServerCounter.ReleasedByTimeout => "rel_timeout",
                ServerCounter.ReleasedByLimit => "rel_limit",
                _ => counter.ToString()
            };
    }

}
