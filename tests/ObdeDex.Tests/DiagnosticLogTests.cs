/*
 * Checks that DiagnosticLog writes a message line into today's server-yyyy-MM-dd.log file. It also
 * checks that, when the log opens its daily file, files eight days old are deleted and files six
 * days old are kept. The assembly attribute runs all test classes one at a time, since they share
 * static settings, the server singleton and files on disk.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using ObdeDex.Helpers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObdeDex.Tests
{
    public class DiagnosticLogTests
    {
        [Fact]
        public void WritesTheDailyFileAndDeletesFilesOlderThanSevenDays()
        {
            // Dates on either side of the seven-day limit: eight days old must go, six days old
            // must stay.
            var oldFile = Path.Combine(DiagnosticLog.Folder, "server-" +
                DateTime.Today.AddDays(-8).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");
            var recentFile = Path.Combine(DiagnosticLog.Folder, "server-" +
                DateTime.Today.AddDays(-6).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");
            File.WriteAllText(oldFile, "old");
            File.WriteAllText(recentFile, "recent");
            // Old files are deleted when the journal opens its daily file; make it open the file again
            typeof(DiagnosticLog).GetField("_currentFilePath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

            // The GUID makes the line unique, so text left from an earlier run cannot satisfy the
            // check.
            var message = "test line " + Guid.NewGuid();
            DiagnosticLog.Info(message);

            var todayFile = Path.Combine(DiagnosticLog.Folder,
                "server-" + DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");
            // Polls up to 100 times at 100 ms, about 10 s, for the line to show up in the file
            // before the asserts run.
            for (var i = 0; i < 100 && !(File.Exists(todayFile) && File.ReadAllText(todayFile).Contains(message)); i++)
                Thread.Sleep(100);

            // The expected line format is the level tag INFO followed by two spaces and then the
            // message.
            Assert.Contains("INFO  " + message, File.ReadAllText(todayFile));
            Assert.False(File.Exists(oldFile));
            Assert.True(File.Exists(recentFile));
            File.Delete(recentFile);
        }
    }
}
