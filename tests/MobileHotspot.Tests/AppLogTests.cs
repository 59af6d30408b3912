/*
 * Tests for the static AppLog against a private temporary directory per test instance. The tests
 * cover three behaviours: a log reaching five megabytes is rotated into numbered backups,
 * WriteState writes a line only when a key's state changes, and WriteRateLimited drops repeats
 * inside an interval but counts them into the next line it writes. Each test opens the log through
 * Open, writes, closes, and then reads the file back, using the text after "### " on each line as
 * the message.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace MobileHotspot.Tests
{
    /// <summary>AppLog is static, so the tests that use it share one collection.</summary>
    [Collection("AppLog")]
    public class AppLogTests : IDisposable
    {
        private const int FiveMegabytes = 5 * 1024 * 1024;
        /// <summary>
        /// A fresh GUID-named directory per instance keeps backups left by one test from being
        /// counted by another.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), "applog-" + Guid.NewGuid().ToString("N"));
        private readonly string path;

        public AppLogTests()
        {
            path = Path.Combine(directory, "test.log");
            Directory.CreateDirectory(directory);
        }

        [Fact]
        public void LogOfFiveMegabytesIsRotatedKeepingThreeBackups()
        {
            File.WriteAllText(path + ".1", "one");
            File.WriteAllText(path + ".2", "two");
            File.WriteAllText(path + ".3", "three");
            // The log already holds exactly five megabytes when opened, so the first write finds
            // it full: the current file becomes ".1", ".1" and ".2" shift to ".2" and ".3", and
            // the old ".3" ("three") is dropped rather than becoming ".4".
            File.WriteAllText(path, new string('x', FiveMegabytes));
            Open();
            AppLog.Write("fresh");
            AppLog.Close();

            Assert.Equal(FiveMegabytes, new FileInfo(path + ".1").Length);
            Assert.Equal("one", File.ReadAllText(path + ".2"));
            Assert.Equal("two", File.ReadAllText(path + ".3"));
            Assert.False(File.Exists(path + ".4"));
            Assert.EndsWith("### fresh", File.ReadAllText(path).TrimEnd());

            Open();
            // The single 5 MB line pushes the new log over the limit, so writing "after" rotates
            // again: the file holding "fresh" and the y line becomes ".1", the earlier x file
            // moves to ".2" and "one" to ".3".
            AppLog.Write(new string('y', FiveMegabytes));
            AppLog.Write("after");
            AppLog.Close();

            Assert.Contains(new string('y', 100), File.ReadAllText(path + ".1"));
            Assert.Equal(FiveMegabytes, new FileInfo(path + ".2").Length);
            Assert.Equal("one", File.ReadAllText(path + ".3"));
            Assert.EndsWith("### after", File.ReadAllText(path).TrimEnd());
        }

        [Fact]
        public void RepeatedStateIsWrittenOnce()
        {
            Open();
            // Key "state-test" goes a, a, b: the repeated "a" is skipped, so only the first and
            // the changed line remain.
            AppLog.WriteState("state-test", "a", "first");
            AppLog.WriteState("state-test", "a", "again");
            AppLog.WriteState("state-test", "b", "changed");
            AppLog.Close();

            Assert.Equal(new[] { "first", "changed" }, Messages());
        }

        [Fact]
        public void RateLimitedRepeatsAreCountedIntoTheNextLine()
        {
            Open();
            TimeSpan interval = TimeSpan.FromMilliseconds(500);
            // With a 500 ms interval, m2 and m3 arrive within it and are suppressed; the 700 ms
            // sleep lets m4 through, carrying the count 2.
            AppLog.WriteRateLimited("rate-test", "m1", interval);
            AppLog.WriteRateLimited("rate-test", "m2", interval);
            AppLog.WriteRateLimited("rate-test", "m3", interval);
            Thread.Sleep(700);
            AppLog.WriteRateLimited("rate-test", "m4", interval);
            AppLog.Close();

            Assert.Equal(new[] { "m1", "m4 (suppressed 2 repeated messages)" }, Messages());
        }

        public void Dispose()
        {
            // The log is closed first so AppLog no longer writes into the directory while it is
            // deleted.
            AppLog.Close();
            Directory.Delete(directory, true);
        }

        private void Open()
        {
            string error;
            // Initialize reports failure by returning false, with the reason in error, which
            // becomes the assertion message.
            Assert.True(AppLog.Initialize(path, out error), error);
        }

        private string[] Messages()
        {
            return File.ReadAllLines(path).Select(line => line.Substring(line.IndexOf("### ") + 4)).ToArray();
        }
    }
}
