/*
 * Buffers log lines in memory and appends them to a log file under the user's roaming application
 * data, through a single instance that is created lazily. Log filters each message by type and
 * queues its text when logging is enabled in settings. It can also show warnings and errors in a
 * message box. A one-minute timer started in the constructor and an early flush at a large queue
 * size both call SaveLog on the thread pool, and a semaphore lets only one save write the file at
 * a time. Dispose stops the timer, writes what is left synchronously, and then turns every public
 * method into a no-op.
 */
using FenroTor.Helpers;
using FenroTor.Properties;
using FenroTor.Views;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Timer = System.Timers.Timer;

namespace FenroTor.Data.Modules
{
    internal class Logger : IDisposable
    {
        //PRIVATE
        private readonly Timer _saveTimer;
        private bool _disposed;
        /// <summary>
        /// Queue length at which AddLogData asks for an early save. Lines are still queued past it,
        /// so it triggers a flush and does not cap the queue.
        /// </summary>
        private const int _maxQueueSize = 10000;

        private readonly ConcurrentQueue<string> _logDataList = new ConcurrentQueue<string>();
        private readonly SemaphoreSlim _saveLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// This instance initializer can use the static _logsDir declared further down. Static
        /// fields are set before the lazy factory can construct an instance.
        /// </summary>
        private readonly string _logFile = Path.Combine(_logsDir, "FenroTor.log");

        //CONSTRUCTORS
        private Logger()
        {
            _saveTimer = new Timer(1000 * 60);
            // Each tick starts a background save with p_Async true, so a tick that meets a save
            // already in progress skips it.
            _saveTimer.Elapsed += (p_Sender, p_EventArgs) => Task.Run(()=> SaveLog(true));
            _saveTimer.Start();

            // After the timer exists, so a folder that cannot be made stops it.
            CreateLogFolder();
        }

        //PUBLIC STATIC
        public static Logger Instance => _instance.Value;

        //PUBLIC METHODS
        public void Log(LogMessage p_LogMessage)
        {
            if (_disposed)
                return;

            // Set only for warnings and errors that allow display. The message box is shown even
            // when logging is disabled in settings.
            bool l_ShowMessage = false;

            switch (p_LogMessage.GetLogType())
            {
                case LogTypes.Warning:
                case LogTypes.Error:
                    l_ShowMessage = p_LogMessage.IsAvailableToShow();
                    // Falls into the default branch so that warnings and errors are queued like
                    // plain log lines.
                    goto default;
                // Debug messages are dropped before the logging setting is even read, so they
                // never reach the file.
                case LogTypes.Debug:
                    return;
                case LogTypes.Log:
                default:
                    if (FenroTor.Properties.Settings.Default.LoggerEnabled)
                        AddLogData($"{p_LogMessage}");

                    if (l_ShowMessage)
                        MsgBox.Show(p_LogMessage.GetHeader(), p_LogMessage.GetMessage());
                    break;
            }
        }
        public async Task SaveLog(bool p_Async)
        {
            if (_disposed)
                return;

            // With p_Async false the call goes to SaveLogSynch, which waits for a running save to
            // finish instead of skipping.
            if (p_Async)
            {
                // Fire and forget behavior - skip if already saving to avoid lock contention
                if (!await _saveLock.WaitAsync(0))
                    return;

                try
                {
                    await SaveLogAsync();
                }
                finally
                {
                    _saveLock.Release();
                }
            }
            else
                SaveLogSynch();
        }
        private async Task SaveLogAsync()
        {
            if (!FenroTor.Properties.Settings.Default.LoggerEnabled || _disposed)
                return;

            // This line is queued before the drain loop below starts, so the same save writes it.
            Log(new LogMessage(LogTypes.Log, "Logger. Saving log...", AddHeaderTime: true));

            try
            {
                using StreamWriter l_StreamWriter = new StreamWriter(_logFile, append: true);

                while (_logDataList.TryDequeue(out var l_LogLine))
                    await l_StreamWriter.WriteLineAsync(l_LogLine);

                Log(new LogMessage(LogTypes.Debug, $"Logger. Log file saved successfully.", AddHeaderTime: true));
            }
            catch (Exception ex)
            {
                // The error text is queued, and a later save writes it.
                Log(new LogMessage(LogTypes.Error, $"Logger. Failed to save log file. Error: {ex.Message}", AddHeaderTime: true));
            }
        }
        private void SaveLogSynch()
        {
            // Synchronous save used on dispose
            _saveLock.Wait();
            try
            {
                // Dispose calls this while _disposed is still false, so the final drain goes
                // through. After that the flag makes every later call a no-op.
                if (!FenroTor.Properties.Settings.Default.LoggerEnabled || _disposed)
                    return;

                using StreamWriter l_StreamWriter = new StreamWriter(_logFile, append: true);
                while (_logDataList.TryDequeue(out var l_LogLine))
                    l_StreamWriter.WriteLine(l_LogLine);
            }
            catch { }
            finally
            {
                _saveLock.Release();
            }
        }

        public void ClearLog()
        {
            if (_disposed)
                return;

            try
            {
                // Truncates only the file on disk. Lines still queued are written into the emptied
                // file by the next save, after this message.
                File.WriteAllText(_logFile, string.Empty);
                Log(new LogMessage(LogTypes.Log, "Logger. Log file completely cleared.", AddHeaderTime: true));
            }
            catch (Exception ex)
            {
                Log(new LogMessage(LogTypes.Error, "Logger. Failed to clear log file. Error: " + ex.Message, AddHeaderTime: true));
            }
        }

        /// <summary>
        /// Example: with 10000 lines queued, the next call starts a background save and still
        /// queues its own line, which makes 10001.
        /// </summary>
        private void AddLogData(string p_LogData)
        {
            // Emergency flush if queue gets too large
            if (_logDataList.Count >= _maxQueueSize)
                Task.Run(()=> SaveLog(true));

            _logDataList.Enqueue(p_LogData);
        }

        public void StopAutoSave()
        {
            if (_disposed)
                return;

            Log(new LogMessage(LogTypes.Debug, "Logger. Stopping auto saving.", AddHeaderTime: true));

            _saveTimer?.Stop();
        }
        public void StartAutoSave(int p_IntervalInMS = 60000)
        {
            if (_disposed || _saveTimer == null)
                return;

            Log(new LogMessage(LogTypes.Debug, $"Logger. Started auto save every {p_IntervalInMS}ms.", AddHeaderTime: true));

            // System.Timers.Timer rejects an interval of zero or less with an exception.
            _saveTimer.Interval = p_IntervalInMS;
            _saveTimer?.Start();
        }
        public void ChangeAutoSaveInterval(int p_IntervalInMS)
        {
            if (_disposed || _saveTimer == null)
                return;

            Log(new LogMessage(LogTypes.Debug, $"Logger. Changed auto save interval to {p_IntervalInMS}ms.", AddHeaderTime: true));

            // Only the period changes. Whether the timer runs stays as StopAutoSave or
            // StartAutoSave left it.
            _saveTimer.Interval = p_IntervalInMS;
        }
        public void Dispose()
        {
            if (_disposed)
                return;

            _saveTimer?.Stop();
            _saveTimer?.Dispose();

            // Synchronous save on dispose
            try
            {
                SaveLogSynch();
            }
            finally
            {
                // Done in finally so the logger ends up marked disposed and the semaphore disposed
                // even if the final save throws.
                _disposed = true;
                _saveLock?.Dispose();
            }
        }

        //PRIVATE METHODS
        private void CreateLogFolder()
        {
            try
            {
                if (!Directory.Exists(_logsDir))
                    Directory.CreateDirectory(_logsDir);
            }
            catch (Exception)
            {
                // Without a folder the periodic save is stopped, but Log still queues lines in
                // memory.
                StopAutoSave();
            }
        }

        //PRIVATE STATIC
        private static readonly Lazy<Logger> _instance =
          new Lazy<Logger>(() => new Logger(), isThreadSafe: true);
        /// <summary>
        /// Roaming application data, then the entry assembly's name, then logs.
        /// </summary>
        private static readonly string _logsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Assembly.GetEntryAssembly().GetName().Name, "logs");
    }
}
