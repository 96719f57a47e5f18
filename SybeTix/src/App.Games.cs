using System.Diagnostics;
using BRITEZA.PlatformControl.AutoPilot;
using BRITEZA.PlatformControl.Metrics;
using BRITEZA.PlatformControl.Performance;
using BRITEZA.PlatformControl.Settings.Profiles;
using SybeTix.Models;
using SybeTix.Processes;
using SybeTix.Services;
using SybeTix.Services.ConfigDiscovery;
using SybeTix.Util;

namespace SybeTix
{
    public partial class App
    {
        // The game whose start ran (null between games); the work each start and end hands on runs
        // in order, off the UI thread.
        private static Game _playing;
        private static bool _smartProfileApplied;
        private static MetricsManager _metrics;
        private static bool _metricsFailed;
        private static Task _gameWork = Task.CompletedTask;
        private static readonly object _gameGate = new();

        /// <summary>
        /// What starts and ends with a game, hung on GameMonitor. Found: the Lossless session
        /// (BeginSession, RequestStart), the profile's TDP (SetTDPByProfile, which starts AutoPilot
        /// while a game plays), the smart profile's config (AutoPilotPlusManager.ApplyConfSettings),
        /// then MarkProfileApplied. Each monitor tick: LosslessSessionController.OnMonitorTick and one
        /// MetricsManager sample for AutoPilotManager.AutoPilot. Exited: the config wizard lets go,
        /// Lossless stops, AutoPilot stops, the config is restored and the profile's TDP set again.
        /// At startup the wizard's stale phase is cleared and Lossless publishes its first view.
        /// </summary>
        private static void StartGames()
        {
            _ = Task.Run(() =>
            {
                ConfigWizardCoordinator.Instance.ResetTerminalPhaseOnStartup();
                LosslessSessionController.Instance.InitializeForView();
            });
            GameMonitor.Instance.GameFound += OnGameFound;
            GameMonitor.Instance.MonitorTick += OnGameTick;
            GameMonitor.Instance.GameExited += OnGameExited;
        }

        /// <summary>ObdaVel exit: the open session row ends and the game falls back to its own scaling.</summary>
        private static void StopGames()
        {
            GameMonitor.Instance.AppClosing();
            LosslessSessionController.Instance.StopForExit();
        }

        private static void OnGameFound(object sender, GameFoundEventArgs e)
        {
            Process process = null;
            try { process = Process.GetProcessById(e.GameProcessId); }
            catch (ArgumentException) { }
            var lossless = LosslessSessionController.Instance;
            Game game = GameMonitor.Instance.CurrentGame;
            // A handoff to another process of the same game: Lossless follows it, the rest stays.
            if (game != null && ReferenceEquals(game, _playing))
            {
                lossless.RequestStart(process);
                return;
            }
            _playing = game;
            lossless.BeginSession(process?.ProcessName ?? game?.Title);
            int generation = lossless.CurrentGeneration;
            lossless.RequestStart(process);
            Then("start", async () =>
            {
                if (ProfileRuntime.Global.ControlTDP) PerformanceManager.SetTDPByProfile();
                if (game?.AutoPilot_Plus_ConfigId > 0)
                {
                    var c = await SybeTixWebAPI.GetAPPConfigByID(game.AutoPilot_Plus_ConfigId);
                    if (c != null && ReferenceEquals(_playing, game))
                    {
                        AutoPilotPlusManager.ApplyConfSettings(new BRITEZA.PlatformControl.Models.ConfigSteps
                        {
                            id = c.id, igdbid = c.igdbid, title = c.title, afmf_ready = c.afmf_ready, rsr_ready = c.rsr_ready,
                            fsr = c.fsr, file_replace = c.file_replace, changes = c.changes, steps = c.steps,
                            res_width = c.res_width, res_height = c.res_height,
                        });
                        _smartProfileApplied = true;
                    }
                }
                lossless.MarkProfileApplied(generation);
            });
        }

        private static void OnGameTick(object sender, EventArgs e)
        {
            LosslessSessionController.Instance.OnMonitorTick();
            try
            {
                var m = _metrics ??= new MetricsManager();
                foreach (Action read in new Action[] { m.ReadFps, m.ReadCpuFast, m.ReadCpuSlow, m.ReadGpuFast, m.ReadGpuSlow,
                                                       m.ReadPerformanceFast, m.ReadSavings, m.ReadBattery })
                {
                    try { read(); }
                    catch (Exception ex) { MetricsFailed(ex); }
                }
                AutoPilotManager.AutoPilot(m._current);
            }
            catch (Exception ex) { MetricsFailed(ex); }
        }

        // Logged once: a reading the device lacks fails on every tick.
        private static void MetricsFailed(Exception ex)
        {
            if (_metricsFailed) return;
            _metricsFailed = true;
            Logger.Instance.LogError($"[App] game metrics: {ex.Message}");
        }

        private static void OnGameExited(object sender, GameExitedEventArgs e)
        {
            _playing = null;
            Then("end", () =>
            {
                ConfigWizardCoordinator.Instance.OnGameExited();
                LosslessSessionController.Instance.StopForExit();
                AutoPilotManager.StopAutoPilot();
                if (_smartProfileApplied)
                {
                    _smartProfileApplied = false;
                    AutoPilotPlusManager.RestoreConfSettings();
                }
                // AppStatus is NoActiveGame now, so an autopilot profile sets its TDP without AutoPilot.
                if (ProfileRuntime.Global.ControlTDP) PerformanceManager.SetTDPByProfile();
                return Task.CompletedTask;
            });
        }

        private static void Then(string what, Func<Task> work)
        {
            lock (_gameGate)
                _gameWork = _gameWork.ContinueWith(async _ =>
                {
                    try { await work(); }
                    catch (Exception ex) { Logger.Instance.LogError($"[App] game {what}: {ex.Message}"); }
                }, TaskScheduler.Default).Unwrap();
        }
    }
}
