/*
 * Routes log messages from per-category loggers into one background task that appends them to a
 * single file and rotates it by size. Loggers are built with WriteLog as their sink, which only
 * queues text. ProcessLogQueue drains the queue on a pool thread and tracks the byte count of the
 * open file. When the next message would pass the limit, it closes the writer, shifts numbered
 * backups up by one and starts an empty base file. Dispose stops intake, cancels the consumer and
 * waits briefly for it.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DraneLix.Logger
{
    // Logger Provider
    [ProviderAlias("RotatingFile")]
    public sealed class RotatingFileLoggerProvider : ILoggerProvider
    {
        private readonly string _baseLogFilePath;
        private readonly LogLevel _minLevel;
        private readonly long _maxFileSizeBytes;
        private readonly int _maxLogFiles;
        private readonly ConcurrentDictionary<string, FileLogger> _loggers = new ConcurrentDictionary<string, FileLogger>();
        private readonly BlockingCollection<string> _logQueue = new BlockingCollection<string>();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly Task _writerTask;
        private string _currentLogFile;
        private long _currentFileSize = 0;

        public RotatingFileLoggerProvider(
            string baseLogFilePath,
            LogLevel minLevel = LogLevel.Information,
            int maxFileSizeMB = 10,
            int maxLogFiles = 5)
        {
            _baseLogFilePath = baseLogFilePath;
            _minLevel = minLevel;
            // Converts megabytes to bytes, so the default 10 becomes 10,485,760.
            _maxFileSizeBytes = maxFileSizeMB * 1024 * 1024;
            _maxLogFiles = maxLogFiles;

            // Ensure directory exists
            string directory = Path.GetDirectoryName(_baseLogFilePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            _currentLogFile = GetCurrentLogFile();
            // Existing content counts toward the limit, so a 4 MB file left from an earlier run
            // leaves 6 MB before the first rotation.
            _currentFileSize = File.Exists(_currentLogFile) ? new FileInfo(_currentLogFile).Length : 0;

            // Start writer task
            _writerTask = Task.Run(ProcessLogQueue);
        }

        public ILogger CreateLogger(string categoryName)
        {
            // Each category gets one logger, and every logger shares this provider's queue and
            // minimum level.
            return _loggers.GetOrAdd(categoryName, name => new FileLogger(name, WriteLog, _minLevel));
        }

        private void WriteLog(string message)
        {
            // Once cancellation is requested, messages are dropped instead of queued.
            if (!_cts.Token.IsCancellationRequested)
            {
                _logQueue.Add(message);
            }
        }

        private async Task ProcessLogQueue()
        {
            StreamWriter writer = null;

            try
            {
                foreach (var message in _logQueue.GetConsumingEnumerable(_cts.Token))
                {
                    try
                    {
                        // The writer opens lazily in append mode, and it is reopened here after an
                        // error has reset it to null.
                        writer ??= new StreamWriter(_currentLogFile, true) { AutoFlush = true };

                        // Check if rotation needed
                        int messageBytes = Encoding.UTF8.GetByteCount(message) + Environment.NewLine.Length;

                        // With a 10,485,760 limit, a file at 10,485,758 and a 5-byte line,
                        // 10,485,763 exceeds the limit and triggers rotation. A single message
                        // larger than the limit is still written whole to the new file.
                        if (_currentFileSize + messageBytes > _maxFileSizeBytes)
                        {
                            // The writer must be closed first, because rotation moves the base
                            // file it holds open.
                            await writer.DisposeAsync();
                            RotateLogFiles();
                            _currentLogFile = GetCurrentLogFile();
                            _currentFileSize = 0;
                            writer = new StreamWriter(_currentLogFile, true) { AutoFlush = true };
                        }

                        await writer.WriteLineAsync(message);
                        _currentFileSize += messageBytes;
                    }
                    catch (Exception ex)
                    {
                        // The failing message is lost, and the writer is discarded so the next
                        // message opens a fresh one; the loop keeps running.
                        Console.WriteLine($"Error writing logs: {ex.Message}");
                        try
                        {
                            writer?.Dispose();
                        }
                        catch
                        {
                            // Ignore
                        }
                        writer = null;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Normal shutdown
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error writing logs: {ex.Message}");
            }
            finally
            {
                writer?.Dispose();
            }
        }

        /// <summary>
        /// This is always the base path, because rotation renames older content away and the active
        /// name never changes.
        /// </summary>
        private string GetCurrentLogFile()
        {
            return _baseLogFilePath;
        }

        /// <summary>
        /// With five files and base app.log, this deletes app.4.log, then moves app.3 to app.4,
        /// app.2 to app.3, app.1 to app.2, and app.log to app.1.log.
        /// </summary>
        private void RotateLogFiles()
        {
            try
            {
                string directory = Path.GetDirectoryName(_baseLogFilePath) ?? ". ";
                string fileNameWithoutExt = Path.GetFileNameWithoutExtension(_baseLogFilePath);
                string extension = Path.GetExtension(_baseLogFilePath);

                // Delete oldest file if we've hit the limit
                string oldestFile = $"{fileNameWithoutExt}.{_maxLogFiles - 1}{extension}";
                string oldestPath = Path.Combine(directory, oldestFile);

                if (File.Exists(oldestPath))
                {
                    File.Delete(oldestPath);
                }

                // Rename existing files
                for (int i = _maxLogFiles - 2; i >= 0; i--)
                {
                    string sourceFile = i == 0
                        ? _baseLogFilePath
                        : Path.Combine(directory, $"{fileNameWithoutExt}.{i}{extension}");

                    if (File.Exists(sourceFile))
                    {
                        string destFile = Path.Combine(directory, $"{fileNameWithoutExt}.{i + 1}{extension}");
                        // Overwrite is allowed, so an existing destination file is replaced.
                        File.Move(sourceFile, destFile, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error rotating log files: {ex.Message}");
            }
        }

        public void Dispose()
        {
            _logQueue.CompleteAdding();
            // Cancelling makes the consuming loop stop with OperationCanceledException, so
            // messages still queued may never be written.
            _cts.Cancel();

            try
            {
                // Waits at most five seconds, then disposes the queue and token source whether or
                // not the writer task has finished.
                _writerTask.Wait(TimeSpan.FromSeconds(5));
            }
            catch
            {
                // Ignore
            }

            _cts.Dispose();
            _logQueue.Dispose();
        }
    }
}
