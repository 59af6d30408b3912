/*
 * Writes timestamped lines to one UTF-8 log file, shared by all callers behind a single lock, and
 * rotates it into up to three numbered backups once it reaches the size limit. Initialize must
 * succeed before anything is written; until then, and after Close, every write method returns
 * silently. Write logs unconditionally, WriteState logs only when a key's state text changes, and
 * WriteRateLimited drops repeats inside a time window and reports how many it dropped. All three
 * funnel into WriteLineLocked, which checks for rotation before each line and swallows I/O
 * failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MobileHotspot
{
    internal static class AppLog
    {
        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes; a file at or above this size is rotated, both at
        /// startup and while open.
        /// </summary>
        private const long MaxLogFileSize = 5 * 1024 * 1024;
        /// <summary>
        /// Number of numbered backups kept: .1 is newest, .3 oldest, and anything older is deleted.
        /// </summary>
        private const int BackupFileCount = 3;

        /// <summary>
        /// Guards every static field below; each public member takes it, and the private helpers
        /// rely on the caller already holding it.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Last state text logged per key, compared ordinally so WriteState can skip unchanged
        /// states; entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, string> LastStates =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, RateLimitState> RateLimits =
            new Dictionary<string, RateLimitState>(StringComparer.Ordinal);

        private static string logFilePath;
        private static StreamWriter writer;
        /// <summary>
        /// Earliest time another rotation attempt is allowed after a failed one; MinValue means no
        /// back-off.
        /// </summary>
        private static DateTime nextRotationAttemptUtc = DateTime.MinValue;

        public static string LogFilePath
        {
            get
            {
                lock (SyncRoot)
                {
                    return logFilePath;
                }
            }
        }

        /// <summary>
        /// Returns false with a "TypeName: message" error instead of throwing; a bare file name
        /// with no directory part fails this way.
        /// </summary>
        public static bool Initialize(string path, out string error)
        {
            lock (SyncRoot)
            {
                error = null;
                try
                {
                    string directory = Path.GetDirectoryName(path);
                    if (string.IsNullOrWhiteSpace(directory))
                    {
                        throw new ArgumentException("The log directory is empty.", "path");
                    }

                    Directory.CreateDirectory(directory);
                    logFilePath = Path.GetFullPath(path);
                    // Rotating before opening moves an oversized file away rather than appending
                    // to it.
                    RotateBeforeOpenIfNeeded();
                    writer = OpenWriter(logFilePath);
                    return true;
                }
                catch (Exception ex)
                {
                    writer = null;
                    error = ex.GetType().Name + ": " + ex.Message;
                    return false;
                }
            }
        }

        public static void Write(string message)
        {
            lock (SyncRoot)
            {
                WriteLineLocked(message);
            }
        }

        /// <summary>
        /// The first call for a key always writes; two calls with state Success log once, and a
        /// later failure logs again. The state is recorded even when no writer is open.
        /// </summary>
        public static void WriteState(string key, string state, string message)
        {
            lock (SyncRoot)
            {
                string previousState;
                if (LastStates.TryGetValue(key, out previousState)
                    && string.Equals(previousState, state, StringComparison.Ordinal))
                {
                    return;
                }

                LastStates[key] = state;
                WriteLineLocked(message);
            }
        }

        /// <summary>
        /// Writes at most once per minimumInterval per key, measured from the last written line.
        /// With one minute, calls at 0s, 20s, 40s and 70s write at 0s, drop two, and at 70s write
        /// the message with "(suppressed 2 repeated messages)" appended.
        /// </summary>
        public static void WriteRateLimited(string key, string message, TimeSpan minimumInterval)
        {
            lock (SyncRoot)
            {
                DateTime now = DateTime.UtcNow;
                RateLimitState state;
                if (!RateLimits.TryGetValue(key, out state))
                {
                    state = new RateLimitState();
                    RateLimits[key] = state;
                }

                // MinValue marks a key never written, so its first message always goes through.
                if (state.LastWrittenUtc != DateTime.MinValue
                    && now - state.LastWrittenUtc < minimumInterval)
                {
                    state.SuppressedCount++;
                    return;
                }

                if (state.SuppressedCount > 0)
                {
                    message = message + " (suppressed " + state.SuppressedCount + " repeated messages)";
                    state.SuppressedCount = 0;
                }

                state.LastWrittenUtc = now;
                WriteLineLocked(message);
            }
        }

        /// <summary>
        /// Dispose errors are ignored; afterwards writes are dropped until Initialize opens a new
        /// writer.
        /// </summary>
        public static void Close()
        {
            lock (SyncRoot)
            {
                if (writer != null)
                {
                    try
                    {
                        writer.Dispose();
                    }
                    catch
                    {
                    }
                    writer = null;
                }
            }
        }

        /// <summary>
        /// Append creates the file if missing, other readers may open it meanwhile, no byte-order
        /// mark is written, and AutoFlush pushes each line to the file at once.
        /// </summary>
        private static StreamWriter OpenWriter(string path)
        {
            FileStream stream = new FileStream(
                path, FileMode.Append, FileAccess.Write, FileShare.Read);
            return new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        }

        private static void RotateBeforeOpenIfNeeded()
        {
            if (File.Exists(logFilePath)
                && new FileInfo(logFilePath).Length >= MaxLogFileSize)
            {
                RotateFiles();
            }
        }

        /// <summary>
        /// Works from the oldest slot down: deletes .3, moves .2 to .3, .1 to .2 and the live file
        /// to .1, so no backup is overwritten before it is shifted and the next open starts a fresh
        /// file.
        /// </summary>
        private static void RotateFiles()
        {
            for (int index = BackupFileCount; index >= 1; index--)
            {
                string source = index == 1
                    ? logFilePath
                    : logFilePath + "." + (index - 1);
                string destination = logFilePath + "." + index;

                if (File.Exists(destination))
                {
                    File.Delete(destination);
                }

                if (File.Exists(source))
                {
                    File.Move(source, destination);
                }
            }
        }

        /// <summary>
        /// Runs before every line; skips when there is no writer, the file is under the limit, or a
        /// failed attempt is still backing off. The writer is disposed first so its handle no
        /// longer holds the live file during the moves.
        /// </summary>
        private static void RotateWhileOpenIfNeeded()
        {
            if (writer == null
                || writer.BaseStream.Length < MaxLogFileSize
                || DateTime.UtcNow < nextRotationAttemptUtc)
            {
                return;
            }

            try
            {
                writer.Dispose();
                writer = null;
                RotateFiles();
                writer = OpenWriter(logFilePath);
                nextRotationAttemptUtc = DateTime.MinValue;
            }
            catch
            {
                // Another process may still hold a backup or the log file. Logging must not
                // interfere with hotspot control, so reopen the current file and try later.
                nextRotationAttemptUtc = DateTime.UtcNow.AddMinutes(5);
                // If the failure came before writer was cleared, the existing writer is kept.
                if (writer == null)
                {
                    try
                    {
                        writer = OpenWriter(logFilePath);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Prefixes each line with local time to the millisecond followed by "### ".
        /// </summary>
        private static void WriteLineLocked(string message)
        {
            if (writer == null)
            {
                return;
            }

            try
            {
                RotateWhileOpenIfNeeded();
                // Rotation may leave writer null when reopening failed; the line is then dropped.
                if (writer != null)
                {
                    string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    writer.WriteLine(timestamp + "### " + message);
                }
            }
            catch
            {
                // Keep the previous writer for transient I/O failures. If the failure was
                // caused by rotation, RotateWhileOpenIfNeeded has already restored a writer.
            }
        }

        private sealed class RateLimitState
        {
            public DateTime LastWrittenUtc { get; set; }
            public int SuppressedCount { get; set; }
        }
    }
}
