using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObdeDex.Helpers
{
    /// <summary>
    /// A plain-text diagnostic journal for the server: a new file is created for each day, old files
    /// are deleted afterwards. The journal is for diagnostics only and is not a complete journal of
    /// all events.
    /// </summary>
    public static class DiagnosticLog
    {
        private const string LogsFolderName = "Logs";
        private const string FileNamePrefix = "server-";
        private const string FileNameExtension = ".log";
        private const int RetentionDays = 7;

        // The upper limit on the size of one daily file.
        private const long MaxFileBytes = 32L * 1024 * 1024;

        // Buffering of lines and their flushing
        private static readonly TimeSpan FlushPeriod = TimeSpan.FromSeconds(2);
        private static readonly ConcurrentQueue<string> Queue = new ConcurrentQueue<string>();
        private static readonly CancellationTokenSource Cancellation = new CancellationTokenSource();

        private const int MaxQueueLength = 20000;
        private static readonly object WriteSync = new object();
        private static DateTime _currentFileDate = DateTime.MinValue;
        private static int _queueLength;
        private static int _droppedLines;
        private static int _writerStarted;
        private static string _currentFilePath;
        private static long _currentFileLength;

        /// <summary>
        /// Writing of detailed events was stopped because of the file size limit.
        /// </summary>
        private static volatile bool _detailSuppressed;

        /// <summary>
        /// Shutting down the journal.
        /// </summary>
        private static volatile bool _isShutdown;

        /// <summary>
        /// The folder with the daily files of the journal. It is created on the first access.
        /// </summary>
        public static string Folder
        {
            get
            {
                string path = Path.Combine(Constants.SettingsFolder, LogsFolderName);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Writes a regular diagnostic message.
        /// </summary>
        /// <param name="message">The message text.</param>
        public static void Info(string message)
        {
            Write("INFO", message, false);
        }

        /// <summary>
        /// Writes a business event.
        /// </summary>
        /// <param name="message">The message text.</param>
        public static void Event(string message)
        {
            Write("EVENT", message, true);
        }

        /// <summary>
        /// Writes a warning.
        /// </summary>
        /// <param name="message">The message text.</param>
        public static void Warn(string message)
        {
            Write("WARN", message, false);
        }

        /// <summary>
        /// Writes an error.
        /// </summary>
        /// <param name="message">The message text.</param>
        public static void Error(string message)
        {
            Write("ERROR", message, false);
        }

        /// <summary>
        /// Writes a periodic statistics line.
        /// </summary>
        /// <param name="message">The statistics text.</param>
        public static void Stat(string message)
        {
            Write("STAT", message, false);
        }

        /// <summary>
        /// Writes the exception type and its message without the stack trace,
        /// because the stack trace contains paths to the sources of the server.
        /// </summary>
        /// <param name="exception">The exception; if it is <c>null</c>, nothing is written.</param>
        /// <param name="context">The context in which the exception occurred.</param>
        public static void Exception(Exception exception, string context = null)
        {
            if (exception == null)
                return;

            string part = string.IsNullOrEmpty(context) ? string.Empty : context + ": ";
            Error(part + exception.GetType().Name + ": " + SingleLine(exception.Message));
        }

        /// <summary>
        /// Flushes the buffered lines and stops further writing to the journal.
        /// It is called once when the server window closes.
        /// </summary>
        public static void Shutdown()
        {
            if (_isShutdown)
                return;

            // This is written before the flag is set below, because Write ignores every message
            // once the journal is shut down.
            Info("журнал остановлен");

            _isShutdown = true;
            try
            {
                // The final flush runs here as well as in the writer loop, so the remaining lines
                // reach the file even if the background task never runs again.
                WriteQueuedLines();
                Cancellation.Cancel();
            }
            catch (Exception)
            {
                // The journal can be unavailable when closing.
            }
        }

        private static void Write(string level, string message, bool isDetail)
        {
            // A null message is dropped, while an empty one still writes a line with the timestamp
            // and level.
            if (_isShutdown || message == null)
                return;

            if (isDetail && _detailSuppressed)
                return;

            // The check and the increment after enqueueing are separate steps, so concurrent
            // callers can push the count slightly past the limit.
            if (Volatile.Read(ref _queueLength) >= MaxQueueLength)
            {
                // The disk can cease to keep up and the queue can not grow infinitely.
                Interlocked.Increment(ref _droppedLines);
                return;
            }

            // The level is padded to five characters so messages line up, for example "INFO " and
            // "ERROR".
            string line = string.Format(
                CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss.fff} {1,-5} {2}",
                DateTime.Now,
                level,
                SingleLine(message));

            Queue.Enqueue(line);
            Interlocked.Increment(ref _queueLength);
            StartWriter();
        }

        private static string SingleLine(string message)
        {
            if (string.IsNullOrEmpty(message))
                return string.Empty;

            // CRLF is replaced first so that it becomes one separator instead of two.
            return message.Replace("\r\n", " | ").Replace("\n", " | ").Replace("\r", " | ");
        }

        private static void StartWriter()
        {
            // Only the first caller starts the writer loop. The flag is never reset, so once the
            // loop ends after shutdown no new writer is started.
            if (Interlocked.Exchange(ref _writerStarted, 1) == 1)
                return;

            CancellationToken token = Cancellation.Token;
            // Passing no token makes sure the loop always starts, even if the journal was shut
            // down in the meantime.
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(FlushPeriod, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }

                    WriteQueuedLines();
                }

                // Flushing the remaining lines before leaving
                WriteQueuedLines();
            }, CancellationToken.None);
        }

        private static void WriteQueuedLines()
        {
            try
            {
                // Drops happen only while the queue is full, so the drop warning is never held
                // back by this early return on an empty queue.
                if (Volatile.Read(ref _queueLength) == 0)
                    return;

                lock (WriteSync)
                {
                    WriteQueuedLinesNoLock();
                }
            }
            catch (Exception)
            {
                // The journal can be blocked for some time; the server keeps working.
            }
        }

        /// <summary>
        /// Moves the buffered lines into the daily file. The caller keeps the lock of the file writing.
        /// </summary>
        private static void WriteQueuedLinesNoLock()
        {
            // Reading and resetting in one step means drops counted during this pass are reported
            // in the next one.
            int dropped = Interlocked.Exchange(ref _droppedLines, 0);

            StringBuilder buffer = new StringBuilder();
            if (dropped > 0)
            {
                buffer.AppendFormat(
                    CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-dd HH:mm:ss.fff} WARN  очередь журнала переполнена, отброшено строк: {1}",
                    DateTime.Now,
                    dropped);
                buffer.AppendLine();
            }

            int count = 0;
            while (Queue.TryDequeue(out string line))
            {
                Interlocked.Decrement(ref _queueLength);
                buffer.AppendLine(line);
                count++;

                // At most 5000 lines are written per pass, and the rest waits for the next tick.
                // For example, a full queue of 20000 lines is drained in four passes, about 8
                // seconds.
                if (count >= 5000)
                    break;
            }

            if (buffer.Length == 0)
                return;

            AppendToFile(buffer.ToString());
        }

        /// <summary>
        /// Writes a buffer into a daily file and deletes the old files after changing the date.
        /// The caller keeps the lock of the file writing.
        /// </summary>
        private static void AppendToFile(string text)
        {
            DateTime today = DateTime.Now.Date;

            // A new path is chosen on the first write and whenever the date changes, so writing
            // resumes after midnight without a restart.
            if (_currentFilePath == null || _currentFileDate != today)
            {
                _currentFileDate = today;
                _currentFilePath = Path.Combine(Folder, FileNamePrefix + today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + FileNameExtension);
                // The size of an existing file is read so that a restart on the same day continues
                // the count. If that file is already over the limit, events stay suppressed.
                _currentFileLength = GetFileLength(_currentFilePath);
                _detailSuppressed = _currentFileLength >= MaxFileBytes;
                // Cleaning runs only when the day changes, not on a timer, so a file that failed
                // to delete is retried the next day.
                DeleteOldFiles();
            }

            File.AppendAllText(_currentFilePath, text, Encoding.UTF8);
            _currentFileLength += Encoding.UTF8.GetByteCount(text);

            // Only EVENT lines are suppressed, so the file can still grow past the limit with
            // other levels. The flag makes sure the marker line is written only once a day.
            if (!_detailSuppressed && _currentFileLength >= MaxFileBytes)
            {
                _detailSuppressed = true;
                File.AppendAllText(
                    _currentFilePath,
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "{0:yyyy-MM-dd HH:mm:ss.fff} WARN  достигнут предел размера файла, события до конца суток не пишутся{1}",
                        DateTime.Now,
                        Environment.NewLine),
                    Encoding.UTF8);
            }
        }

        private static long GetFileLength(string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                // A missing or unreadable file counts as empty.
                return info.Exists ? info.Length : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Deletes the journal files which are older than <see cref="RetentionDays"/> days.
        /// </summary>
        private static void DeleteOldFiles()
        {
            try
            {
                // Files dated exactly seven days back are kept, so up to eight daily files remain,
                // counting today.
                DateTime border = DateTime.Now.Date.AddDays(-RetentionDays);
                foreach (string file in Directory.GetFiles(Folder, FileNamePrefix + "*" + FileNameExtension))
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    // Names that are only the prefix, or whose remainder is not a date, are
                    // skipped and never deleted.
                    if (name == null || name.Length <= FileNamePrefix.Length)
                        continue;

                    string datePart = name.Substring(FileNamePrefix.Length);
                    if (!DateTime.TryParseExact(
                        datePart,
                        "yyyy-MM-dd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out DateTime fileDate))
                        continue;

                    if (fileDate >= border)
                        continue;

                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception)
                    {
                        // The file is blocked by another process; it will be deleted on the next cleaning.
                    }
                }
            }
            catch (Exception)
            {
                // Lack of rights for deleting the old files is not a reason to stop the server.
            }
        }
    }
}
