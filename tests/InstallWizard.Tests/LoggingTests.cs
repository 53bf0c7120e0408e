/*
 * Checks Logging, which appends lines with a timestamp to a file named after the log and the day,
 * and Global's main log. That log must keep entries it cannot write yet, go on after other writer
 * failures and keep lines whole when threads write at once. The Global tests share one file in the
 * working directory, so each marks its entries with a fresh GUID.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace InstallWizard.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void Write_AppendsTimestampedLinesToTheDatedFile()
        {
            var dir = Path.Combine(Path.GetTempPath(), "iw-log-" + Guid.NewGuid().ToString("N"));
            var log = new Logging("Setup", dir);

            log.Write("first", "INFO:");
            log.Write("second");

            // The file name is the log name followed by today's date as yyyyMMdd and ".log",
            // inside the folder passed to the constructor.
            var file = Path.Combine(dir, "Setup" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            var lines = File.ReadAllLines(file);
            Assert.Equal(2, lines.Length);
            // Each line starts with a timestamp, then the optional prefix, then the message,
            // separated by spaces; the second call, without a prefix, ends in " second".
            Assert.EndsWith(" INFO: first", lines[0]);
            Assert.EndsWith(" second", lines[1]);
        }

        [Fact]
        public void GlobalWriteLog_KeepsEntriesWhileTheFileIsLockedAndWritesThemFirstLater()
        {
            var id = Guid.NewGuid().ToString("N");
            var file = Path.Combine(Directory.GetCurrentDirectory(), "InstallWizard" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            // The warm-up makes sure the file exists, because FileMode.Open below throws when it
            // does not.
            Global.WriteInfoLog("warm-up " + id);

            // FileShare.None locks the file for any other writer, so this entry cannot be written
            // while the stream is open.
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Global.WriteInfoLog("held back " + id);
            Global.WriteInfoLog("after " + id);

            var text = File.ReadAllText(file);
            // The held-back entry must be in the file and come before the later one, so the kept
            // entries are written first.
            Assert.True(text.IndexOf("held back " + id) >= 0 && text.IndexOf("held back " + id) < text.IndexOf("after " + id));
        }

        [Fact]
        public void GlobalWriteLog_ReturnsWhenTheWriterFailsOtherThanWithAnIOException()
        {
            var id = Guid.NewGuid().ToString("N");
            var file = Path.Combine(Directory.GetCurrentDirectory(), "InstallWizard" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            var field = typeof(Global).GetField("_mainLog", BindingFlags.NonPublic | BindingFlags.Static);
            var log = field.GetValue(null);
            Global.WriteInfoLog("warm-up " + id);

            // A Logging with a null Path makes the write fail with ArgumentNullException. The
            // finally block restores the real log so later writes and tests still reach the file.
            field.SetValue(null, new Logging("InstallWizard") { Path = null });
            try { Global.WriteInfoLog("lost " + id); }
            finally { field.SetValue(null, log); }
            Global.WriteInfoLog("after " + id);

            var text = File.ReadAllText(file);
            // Only the text after this test's warm-up is searched, so an earlier run's failure
            // cannot satisfy the assertion.
            Assert.Contains("ArgumentNullException", text.Substring(text.IndexOf("warm-up " + id)));
        }

        [Fact]
        public void GlobalWriteLog_KeepsEveryEntryWholeWhenThreadsWriteAtOnce()
        {
            var id = Guid.NewGuid().ToString("N");
            var file = Path.Combine(Directory.GetCurrentDirectory(), "InstallWizard" + DateTime.Now.ToString("yyyyMMdd") + ".log");

            // 400 entries, with up to 8 writing at the same moment.
            Parallel.For(0, 400, new ParallelOptions { MaxDegreeOfParallelism = 8 }, i => Global.WriteInfoLog("parallel " + id + " " + i + " end"));

            var lines = File.ReadAllLines(file);
            // Each entry must be found whole at the end of one line; the expected text has two
            // spaces after "INFO:", as WriteInfoLog writes it.
            Assert.All(Enumerable.Range(0, 400), i => Assert.Contains(lines, l => l.EndsWith("INFO:  parallel " + id + " " + i + " end")));
        }
    }
}
