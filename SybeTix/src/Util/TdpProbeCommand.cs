/*
 * Handles a command-line switch that runs a TDP capability probe and reports on it, instead of
 * starting the application normally. It first redirects all PlatformLog output into a logger that
 * keeps a copy of every line while still forwarding each one to the application logger. It then
 * runs the provider's probe and builds a text outcome. After that it writes the captured lines to
 * a timestamped file, flushes the application logger and shows the outcome in a message box. The
 * capture has to be installed before the first log line, and the report has to be written after
 * the finally block, so the file runs from the header to the closing marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BRITEZA.PlatformControl.Logging;
using BRITEZA.PlatformControl.Processor;

namespace SybeTix.Util
{
    /// <summary>
    /// `ObdaVel.exe --tdp-probe` — runs the Lenovo TDP capability probe, writes
    /// the captured log to %localappdata%\ObdaVel and shows a summary.
    /// </summary>
    internal static class TdpProbeCommand
    {
        /// <summary>
        /// Compared case-insensitively against each whole argument, so "--TDP-PROBE" matches but
        /// "--tdp-probe=1" does not.
        /// </summary>
        private const string Switch = "--tdp-probe";

        /// <summary>
        /// True when the switch is present and the probe was handled; the caller
        /// must then skip the normal startup. Everything happens here,
        /// synchronously.
        /// </summary>
        public static bool TryRun(string[] args)
        {
            // A null argument array counts as the switch being absent, and the caller goes on with
            // normal startup.
            if (args == null)
            {
                return false;
            }

            var present = false;
            foreach (var arg in args)
            {
                if (string.Equals(arg, Switch, StringComparison.OrdinalIgnoreCase))
                {
                    present = true;
                    break;
                }
            }

            if (!present)
            {
                return false;
            }

            // Installed before the first log line, so the report holds everything from the header
            // onward.
            var capture = new CapturingLogger(Logger.Instance);
            PlatformLog.SetLogger(capture);

            string outcome;
            // Declared outside the try so the finally block can dispose it. It stays null if the
            // constructor throws, which the null-conditional dispose allows for.
            LenovoWmiTdpProvider probe = null;
            try
            {
                PlatformLog.Log("[TdpProbe] === ObdaVel --tdp-probe ===");
                PlatformLog.Log("[TdpProbe] elevated:" + LenovoWmiTdpProvider.IsProcessElevated.ToString().ToLowerInvariant());

                probe = new LenovoWmiTdpProvider();
                // When the provider is unavailable, its reason becomes the outcome and no probe
                // runs.
                if (!probe.IsAvailable)
                {
                    outcome = "El provider Lenovo NO está disponible, no se escribió nada.\n\n" + probe.UnavailableReason;
                    PlatformLog.LogError("[TdpProbe] ABORT - " + probe.UnavailableReason);
                }
                else
                {
                    // A non-null name only adds a warning to the log; the probe still runs.
                    var conflicting = probe.ConflictingProcessName;
                    if (conflicting != null)
                    {
                        PlatformLog.Log("[TdpProbe] ⚠️ " + conflicting + " está corriendo y puede revertir los valores del probe");
                    }

                    var probeResult = probe.RunCapabilityProbe();

                    var summary = new StringBuilder();
                    summary.AppendLine(probeResult.Summary);
                    // The blank separator line and the rows are added only when the probe returned
                    // at least one row.
                    if (probeResult.Rows.Count > 0)
                    {
                        summary.AppendLine();
                        foreach (var row in probeResult.Rows)
                        {
                            summary.AppendLine(row.ToString());
                        }
                    }
                    // The follow-up instructions are appended only when the probe reports that it
                    // completed.
                    if (probeResult.Completed)
                    {
                        summary.AppendLine();
                        summary.AppendLine("Los límites quedaron en 15/25/35 W. Cruzá con HWiNFO o 'ryzenadj --info' para ver qué registro se movió a qué vatiaje, y después reaplicá un perfil desde ObdaVel.");
                    }

                    outcome = summary.ToString();
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes the outcome text, so the report is still written and the
                // user still sees a message.
                outcome = "El probe lanzó " + ex.GetType().Name + ": " + ex.Message;
                PlatformLog.LogError("[TdpProbe] " + outcome);
            }
            finally
            {
                probe?.Dispose();
                // Logged before WriteReport reads the captured lines, so the closing marker
                // appears in the file.
                PlatformLog.Log("[TdpProbe] === fin ===");
            }

            var reportPath = WriteReport(capture.Lines);
            // Flushed before the message box is shown, because the box is modal and blocks until
            // the user closes it.
            Logger.Instance.Flush();
            ShowSummary(outcome, reportPath);

            return true;
        }

        /// <summary>
        /// Writes the captured lines to %localappdata%\ObdaVel. Intentionally no
        /// fallback directory. Returns null when the write fails.
        /// </summary>
        private static string WriteReport(IReadOnlyList<string> lines)
        {
            // Any failure is logged and turned into a null path, which ShowSummary reads as "no
            // report".
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObdaVel");
                Directory.CreateDirectory(dir);
                // The name is built from the local time down to the second, so two runs within the
                // same second produce the same path, and File.WriteAllLines overwrites the earlier
                // file.
                var path = Path.Combine(dir, $"tdp-probe-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
                File.WriteAllLines(path, lines);
                return path;
            }
            catch (Exception ex)
            {
                PlatformLog.LogError("[TdpProbe] No se pudo escribir el reporte: " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Shows the outcome, plus the report path when there is one. Failures
        /// here must not take the already-written result down with them.
        /// </summary>
        private static void ShowSummary(string summary, string reportPath)
        {
            try
            {
                // With a null path, only the outcome text is shown.
                var body = reportPath != null
                    ? summary + "\n\nReporte completo:\n" + reportPath
                    : summary;
                System.Windows.MessageBox.Show(body, "ObdaVel — TDP capability probe");
            }
            catch (Exception ex)
            {
                PlatformLog.LogError("[TdpProbe] No se pudo mostrar el resumen: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Records every PlatformLog line for the report and forwards it 1:1 to
        /// the logger it wraps.
        /// </summary>
        private sealed class CapturingLogger : ILogger
        {
            private readonly ILogger _inner;
            /// <summary>
            /// Filled under a lock because callers may log from more than one thread. Lines exposes
            /// this same list, so it is read only once logging is finished.
            /// </summary>
            private readonly List<string> _lines = new List<string>();

            public CapturingLogger(ILogger inner)
            {
                _inner = inner;
            }

            public IReadOnlyList<string> Lines => _lines;

            public void Log(string msg)
            {
                Capture(msg);
                _inner.Log(msg);
            }

            public void LogDebug(string msg)
            {
                // The DEBUG: and ERROR: prefixes go only into the captured copy; the wrapped
                // logger receives the message unchanged.
                Capture("DEBUG: " + msg);
                _inner.LogDebug(msg);
            }

            public void LogError(string msg)
            {
                Capture("ERROR: " + msg);
                _inner.LogError(msg);
            }

            private void Capture(string msg)
            {
                lock (_lines)
                {
                    // Each captured line gets a local timestamp with millisecond precision.
                    _lines.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {msg}");
                }
            }
        }
    }
}
