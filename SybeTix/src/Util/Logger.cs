using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using BRITEZA.PlatformControl.Logging;

namespace SybeTix.Util;

/// <summary>
/// All instances share one static queue and one writer thread, which appends to app.txt relative to
/// the current directory.
/// </summary>
public class Logger : ILogger
{
    private static Logger? _instance = null;
    private static readonly object _lock = new();
    private readonly string logFilePath;

    // Cola con mecanismo de espera eficiente (sin usar Monitor.Wait)
    private static readonly ConcurrentQueue<string> _logQueue = new();
    private static readonly AutoResetEvent _logSignal = new(false);
    private static readonly Thread _logThread;
    private static bool _isRunning = true;
    // Lines queued and not yet written; Flush waits for it to reach 0.
    private static int _pending;

    private Logger()
    {
        logFilePath = "app.txt";
    }

    public static Logger Instance
    {
        get
        {
            // Lazy singleton. The writer thread also resolves Instance to get the path.
            lock (_lock)
            {
                _instance ??= new Logger();
            }
            return _instance;
        }
    }

    static Logger()
    {
        _logThread = new Thread(ProcessLogQueue) { IsBackground = true };
        _logThread.Start();
    }

    public void Log(string message)
    {
        // The timestamp is taken at enqueue time, so lines keep the time of the call rather than
        // the time of the write.
        string logMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}";
        Interlocked.Increment(ref _pending);
        _logQueue.Enqueue(logMessage);
        _logSignal.Set(); // Indica al hilo de logging que hay mensajes nuevos
    }

    public void LogDebug(string message)
    {
        Log("DEBUG: " + message);
    }

    public void LogError(string message)
    {
        Log("ERROR: " + message);
    }

    private static void ProcessLogQueue()
    {
        // The loop keeps running after Shutdown until the queue is empty, so queued lines are not
        // lost.
        while (_isRunning || !_logQueue.IsEmpty)
        {
            // AutoResetEvent merges several Sets into one wake-up, which is why the inner loop
            // drains everything that is queued.
            _logSignal.WaitOne(); // Espera eficiente en lugar de bucle activo

            while (_logQueue.TryDequeue(out string logMessage))
            {
                try
                {
                    File.AppendAllText(Instance.logFilePath, logMessage + Environment.NewLine);
                }
                catch (Exception)
                {
                    // Silenciar errores de escritura en el log
                }
                Interlocked.Decrement(ref _pending);
            }
        }
    }

    /// <summary>
    /// Waits, at most 2 s, until every line queued so far is written. The writer keeps running, so
    /// a process about to exit (the command-line modes) loses nothing.
    /// </summary>
    public void Flush()
    {
        var deadline = DateTime.UtcNow.AddSeconds(2);
        while (Volatile.Read(ref _pending) > 0 && DateTime.UtcNow < deadline)
        {
            _logSignal.Set();
            Thread.Sleep(10);
        }
    }

    public void Shutdown()
    {
        _isRunning = false;
        _logSignal.Set(); // Para que el hilo termine si está esperando
        // This blocks until the pending lines have been written. Log calls made after it are
        // queued but never written.
        _logThread.Join(); // Esperar a que se procesen todos los logs
    }
}
