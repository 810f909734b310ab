/*
 * Checks that TakeIntervalReport resets each counter's interval part and keeps its running total.
 */
using ObdeDex.Services;
using Xunit;

namespace ObdeDex.Tests
{
    public class ServerCountersTests
    {
        [Fact]
        public void IntervalReportResetsTheIntervalAndKeepsTheTotal()
        {
            // Clears the interval first, so the next report shows only these two increments.
            ServerCounters.TakeIntervalReport();
            ServerCounters.Increment(ServerCounter.ReleasedByLimit);
            ServerCounters.Increment(ServerCounter.ReleasedByLimit);

            var first = ServerCounters.TakeIntervalReport();
            Assert.Matches(@"rel_limit=\+2/\d+", first);
            // Takes the total after the slash, up to the next space. The second report must show
            // +0 with that same total.
            var total = first.Substring(first.IndexOf("rel_limit=+2/") + "rel_limit=+2/".Length).Split(' ')[0];
            Assert.Contains("rel_limit=+0/" + total, ServerCounters.TakeIntervalReport());
        }
    }
}
