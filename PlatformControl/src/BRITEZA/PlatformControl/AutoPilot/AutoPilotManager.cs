/*
 * Drives an automatic TDP (power-limit) and display refresh-rate controller from periodic system
 * metrics. Start or StartAsync resolves the processor and marks the manager initialized.
 * StartAutoPilot then copies the TDP bounds and resets the controller state. Each metrics sample
 * goes to AutoPilot, which keeps ten-sample rolling buffers and, on every sixteenth counted tick,
 * picks an action from FPS-shortfall detection, AutopilotClient.GetAITDPAsync or, when that client
 * reports no internet, the offline rules in GetActionOff. Actions move the limit in steps of 1
 * between TDPMin and TDPMax, and SimpleTdpEvaluator's verdict on each step sets floor and ceiling
 * flags that block further steps in that direction. Every tick also feeds UpdateRefreshRate, and a
 * semaphore keeps ticks from overlapping over the shared static state.
 */
using LibreHardwareMonitor.Hardware;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using BRITEZA.PlatformControl;
using BRITEZA.PlatformControl.Devices;
using BRITEZA.PlatformControl.Hardware.GPU;
using BRITEZA.PlatformControl.Interface;
using BRITEZA.PlatformControl.Logging; 
using BRITEZA.PlatformControl.Metrics;
using BRITEZA.PlatformControl.Settings;
using BRITEZA.PlatformControl.Settings.Profiles;

using BRITEZA.PlatformControl.Performance;
using static BRITEZA.PlatformControl.Devices.ZDDeviceManager;
using static BRITEZA.PlatformControl.Performance.PerformanceManager;
using BRITEZA.PlatformControl.Processor;

namespace BRITEZA.PlatformControl.AutoPilot
{
    public static class AutoPilotManager
    {
        /// <summary>
        /// Set by Start or StartAsync once a processor is found and cleared by Stop; StartAutoPilot
        /// does nothing while it is false, and Start returns at once while it is true.
        /// </summary>
        private static bool IsInitialized = false;
        private static IProcessor processor;

        /// <summary>
        /// LibreHardwareMonitor sensor host, opened only by Start with CPU and memory enabled; Stop
        /// closes it but keeps the reference, and the next Start closes it again before replacing
        /// it.
        /// </summary>
        public static Computer computer;

        /// <summary>
        /// Backing int for StartedAutoPilot (1 means running); Interlocked reads and writes keep
        /// the flag coherent between the metrics callback and Start/StopAutoPilot callers.
        /// </summary>
        private static int _startedAutoPilotInt;
        public static bool StartedAutoPilot
        {
            // CompareExchange with 0 as both value and comparand never changes the field, so it
            // serves only as an atomic read.
            get => Interlocked.CompareExchange(ref _startedAutoPilotInt, 0, 0) != 0;
            set => Interlocked.Exchange(ref _startedAutoPilotInt, value ? 1 : 0);
        }

        /// <summary>
        /// A decision runs when autopilotCounter equals AUTOPILOT_CYCLE, and the counter resets
        /// once it exceeds COUNTER_AUTOPILOT; with 16 and 15 it counts 1 to 16 and then returns to
        /// 0, giving one decision per 16 counted ticks.
        /// </summary>
        private const int AUTOPILOT_CYCLE = 16;
        private const int COUNTER_AUTOPILOT = 15;
        /// <summary>
        /// AutoPilotTDP is the clamped limit from the last decision, AutoPilotTDPPrev the last one
        /// actually applied (0 before the first apply), AutoPilotTDPSave the limit to restore after
        /// a set_tdp_val_0.1 drop, AutoPilotTDPLowest and AutoPilotTDPMax the recorded floor and
        /// ceiling, and AutoPilotTDP01 marks a drop awaiting restore.
        /// </summary>
        private static double AutoPilotTDP = 0;
        private static double AutoPilotTDPPrev = 0;
        private static double AutoPilotTDPSave = 0;
        private static double AutoPilotTDPLowest = 0;
        private static double AutoPilotTDPMax = 0;
        private static bool AutoPilotTDP01 = false;


        /// <summary>
        /// Copied from PerformanceManager in StartAutoPilot; every normalised value and clamp in
        /// AutoPilot uses these copies, so bound changes take effect only on the next
        /// StartAutoPilot.
        /// </summary>
        private static double TDPMin = 0;
        private static double TDPMax = 0;
        private static double TDPMid = 0;

        /// <summary>
        /// Counts ticks that pass the staleness and hook checks; it is incremented before the FPS
        /// check, so a tick with zero FPS still advances it.
        /// </summary>
        private static int autopilotCounter = 0;

        /// <summary>
        /// Set when the game stays under 90% of its FPS target; the target is then lowered to the
        /// measured average, and the flag stays set until ResetGameCantReachFPS, StopAutoPilot,
        /// Stop or the next StartAutoPilot clears it.
        /// </summary>
        public static bool GameCantReachFPS = false;
        public static double GameAvgFPS = 0;

        /// <summary>
        /// Decision-tick stability (ap_*) is tracked apart from the per-tick refresh-rate stability
        /// below; -1 means no baseline yet.
        /// </summary>
        public static double ap_lastAverageFps = -1;
        public static int ap_stableCounter = 0;

        private static int stableCounter = 0;
        /// <summary>
        /// Both trackers need this many consecutive samples within HysteresisThreshold of their
        /// baseline: 30 ticks for the refresh rate, 30 decision ticks (30 × 16 ticks) for lowering
        /// the FPS target.
        /// </summary>
        private static int RequiredStableCycles = 30;
        private static double lastAverageFps = -1;
        private static double HysteresisThreshold = 10f; // FPS de diferencia m√≠nima para cambiar Hz


        /// <summary>
        /// Action chosen on the previous decision tick; the next decision tick judges its outcome
        /// through SimpleTdpEvaluator before choosing again.
        /// </summary>
        private static string LastIAAction = "";
        /// <summary>
        /// Set when a bajar_tdp or subir_tdp step is followed by an evaluator Failure; while set,
        /// further steps in that direction are refused.
        /// </summary>
        private static bool ReachedLowestTDP = false;
        private static bool ReachedMaxTDP = false;

        /// <summary>
        /// Cooldown shared by every limit-changing rule in GetActionOff: after one change, any
        /// change request within 5 seconds returns mantener instead.
        /// </summary>
        private static DateTime _noNetLastChange = DateTime.MinValue;
        private static readonly TimeSpan _noNetCooldown = TimeSpan.FromSeconds(5);




        private static string _tag = "AutoPilotManager";

        private static string _detectedDevice = "";

        /// <summary>
        /// Rolling windows of the last 10 samples, oldest removed first; their averages feed the
        /// model and the refresh-rate logic.
        /// </summary>
        private static List<double> FpsBuffer = new();
        private static List<double> perceivedFpsBuffer = new();
        private static List<double> frametimeBuffer = new();

        /// <summary>
        /// Candidate display rates supplied through SetRefreshFrequencies; while empty,
        /// UpdateRefreshRate logs and returns without acting.
        /// </summary>
        private static List<int> refreshFrequencies = new();
        public static int CurrentRefreshRate { get; private set; } = 60;
        public static int TargetRefreshRate { get; private set; } = 60;

        private static EMASmoother fpsSmoother = new EMASmoother(0.1);
        private static EMASmoother fpsRatioSmoother = new EMASmoother(0.15);
        private static EMASmoother perceivedFpsSmoother = new EMASmoother(0.1);
        private static EMASmoother frametimeSmoother = new EMASmoother(0.1);


        /// <summary>
        /// Receives the truncated FPS every tick and is notified of each applied TDP change; its
        /// DecisionResult judges whether the previous step held up.
        /// </summary>
        private static readonly SimpleTdpEvaluator simpleTdpEvaluator = new SimpleTdpEvaluator(threshold: 0.07);


        /// <summary>
        /// Serialises InitializeAsync so concurrent callers check and set the flag one at a time.
        /// </summary>
        private static readonly SemaphoreSlim _initGate = new(1, 1);
        private static volatile bool _initialized;
        private static volatile bool _started;
        private static bool IsStreaming = false;

        // Se√±al para que el resto espere a que Init est√© listo
        private static readonly TaskCompletionSource _readyTcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Completes on the first InitializeAsync or successful StartAsync; later completions are
        /// ignored because TrySetResult succeeds only once.
        /// </summary>
        public static Task Ready => _readyTcs.Task;

        /// <summary>
        /// Held for the whole of one AutoPilot tick so ticks never run concurrently.
        /// </summary>
        private static SemaphoreSlim _semaphore = new(1, 1);



        /// <summary>
        /// Marks the manager ready; only the first caller past the gate completes Ready, and later
        /// calls return immediately. It does not touch the processor or sensors.
        /// </summary>
        public static async Task InitializeAsync(CancellationToken ct = default)
        {
            await _initGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (_initialized) return;

                _initialized = true;
                _readyTcs.TrySetResult();
            }
            catch (Exception ex)
            {
                _readyTcs.TrySetException(ex);
                throw;
            }
            finally
            {
                _initGate.Release();
            }
        }

        /// <summary>
        /// Counterpart of Start without the sensor setup. The _started flag lets only the first
        /// call proceed, even when that call exits early for a GenericPC device or a null
        /// processor. After it succeeds IsInitialized is true, so a later Start returns at once and
        /// the sensor host is opened only if Start ran first.
        /// </summary>
        public static async Task StartAsync(CancellationToken ct = default)
        {
            if (_started) return;
            _started = true;

            if (_detectedDevice == "GenericPC")
            {
                return;
            }
            processor = ProcessorManager.GetProcessor();
            if (processor == null)
            {
                PlatformLog.Log($"[{_tag}] - Start - Processor null");
                return;
            }

            IsInitialized = true;


            PlatformLog.Log($"[{_tag}] - StartAsync has started");


            // Cuando Init y Start estén completados
            _readyTcs.TrySetResult();

        }



        // Constructor est√°tico
        static AutoPilotManager()
        {
            // Device detection runs once, on first use of the class; GenericPC makes both start
            // methods return before the processor lookup, so the autopilot never arms on it.
            _detectedDevice = ZDDeviceManager.GetDetectedDevice();
        }


        /// <summary>
        /// Resolves the processor and opens the sensor host; later calls return at once until Stop
        /// clears IsInitialized.
        /// </summary>
        public static void Start()
        {
            if (IsInitialized)
                return;


            if (_detectedDevice == "GenericPC")
            {
                return;
            }
            processor = ProcessorManager.GetProcessor();
            if (processor == null)
            {
                PlatformLog.Log($"[{_tag}] - Start - Processor null");
                return;
            }

            IsInitialized = true;

            // Closing the old instance first matters after Stop, which closes it but keeps the
            // reference.
            if (computer != null)
                computer.Close();

            computer = new LibreHardwareMonitor.Hardware.Computer
            {
                IsCpuEnabled = true,
                IsMemoryEnabled = true
            };
            computer.Open();
            // Runs UpdateVisitor over the hardware tree before the diagnostics below read the CPU
            // sensor list.
            computer.Accept(new UpdateVisitor());




            PlatformLog.Log($"[{_tag}] - Start - has started");

            // ---- Diagnóstico de sensores CPU para confirmar qué está disponible ----

            var cpuHw = computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Cpu);
            PlatformLog.Log($"CPU hw found: {cpuHw != null}");
            PlatformLog.Log($"CPU sensors total: {cpuHw?.Sensors.Length ?? 0}");
            PlatformLog.Log($"CPU temp sensors: {cpuHw?.Sensors.Count(s => s.SensorType == SensorType.Temperature) ?? 0}");
            PlatformLog.Log($"CPU core clock sensors: {cpuHw?.Sensors.Count(s => s.SensorType == SensorType.Clock && s.Name.Contains("Core")) ?? 0}");

        }

        /// <summary>
        /// Drops the processor, clears the shortfall state and closes the sensor host; it neither
        /// stops the autopilot loop nor resets the TDP, which StopAutoPilot does.
        /// </summary>
        public static void Stop()
        {
            if (!IsInitialized)
                return;

            if (processor != null)
            {
                processor = null;
            }


            GameCantReachFPS = false;
            GameAvgFPS = 0;

            IsInitialized = false;

            if (computer != null)
                computer.Close();
        }

        /// <summary>
        /// Arms the control loop. It needs a prior Start or StartAsync, and it takes effect only
        /// when global TDP control is on and the effective profile is in autopilot mode; otherwise
        /// it just copies the bounds, and StartedAutoPilot stays false.
        /// </summary>
        public static void StartAutoPilot()
        {
            if (StartedAutoPilot)
                return;

            if (!IsInitialized)
            {
                return;
            }

            TDPMin = PerformanceManager.TDP_MIN;
            TDPMax = PerformanceManager.TDP_MAX;
            TDPMid = PerformanceManager.TDP_MID;
            // AutoPilotTDP starts at TDPMin even when the mode check fails; the streaming branch
            // in AutoPilot tests for exactly this value.
            AutoPilotTDP = TDPMin;

            PlatformLog.Log($"[{_tag}] - Start AutoPilot - TDPMin:{TDPMin} TDPMid:{TDPMid} TDPMax:{TDPMax}");

            if (ProfileRuntime.Global.ControlTDP
                && ProfileRuntime.Effective.TDPMode == "autopilot")
            {
                AutoPilotTDPLowest = TDPMid;
               
                ProfileRuntime.Global.CurrentRefreshRate = GPUManager.GetCurrentRefreshRate();
                CurrentRefreshRate = ProfileRuntime.Global.CurrentRefreshRate;
                ProfileRuntime.Global.CurrentFPSTarget = ProfileRuntime.Effective.SelectedFPSTarget;

                PlatformLog.Log($"[{_tag}] - Start AutoPilot - Auto - Start CurRR:{CurrentRefreshRate} CurFPSTarget:{ProfileRuntime.Global.CurrentFPSTarget}");

                StartedAutoPilot = true;


                GameCantReachFPS = false;
                // AutoPilotTDPLowest ends up 0 here, so set_tdp_mid falls back to TDPMid until a
                // lowering step records a floor.
                AutoPilotTDPLowest = 0;
                AutoPilotTDPPrev = 0;
                AutoPilotTDPMax = 0;

                lastAverageFps = -1;
                stableCounter = 0;

                ap_lastAverageFps = -1;
                ap_stableCounter = 0;

                GameAvgFPS = 0;

                LastIAAction = "";
                ReachedLowestTDP = false;
                ReachedMaxTDP = false;

                IsStreaming = false;

                // The real limit starts at the midpoint while AutoPilotTDP still holds TDPMin, and
                // the first decision steps from TDPMid.
                PerformanceManager.SetTDP(TDPMid);
            }

           
        }

        /// <summary>
        /// The list is stored as given, not copied, so later changes to the caller's list are seen
        /// here.
        /// </summary>
        public static void SetRefreshFrequencies(List<int> frequencies)
        {
            refreshFrequencies = frequencies;
        }

        public static void SetStreaming(bool _v)
        {
            IsStreaming = _v;
        }
        /// <summary>
        /// Ends decisions and puts the limit back to TDPMid after syncing the virtual refresh rate
        /// to the one stored in the global profile.
        /// </summary>
        public static void StopAutoPilot()
        {
            if (StartedAutoPilot)
            {
                PlatformLog.Log($"[{_tag}] - AutoPilot Stop");


                //Restore Settings
                CurrentRefreshRate = ProfileRuntime.Global.CurrentRefreshRate;

                StartedAutoPilot = false;
                GameCantReachFPS = false;
                GameAvgFPS = 0;
                IsStreaming = false;

                PerformanceManager.SetTDP(TDPMid);
            }
        }

        
        /// <summary>
        /// Returns the rate closest to averageFps, with the earlier entry winning ties because
        /// OrderBy is stable. For rates 60, 120 and 144 at 100 FPS, the distances are 40, 20 and
        /// 44, giving 120. Power-saving mode considers only rates up to 60 when any exist. The list
        /// must be non-empty, since First throws otherwise.
        /// </summary>
        public static int GetRecommendedRefreshRate(double averageFps, bool powerSavingMode = false)
        {
            if (powerSavingMode)
            {
                // Filtrar frecuencias <= 60Hz si estamos en modo bater√≠a
                var filteredRates = refreshFrequencies.Where(r => r <= 60).ToList();
                if (filteredRates.Count > 0)
                {
                    return filteredRates.OrderBy(rate => Math.Abs(rate - averageFps)).First();
                }
            }

            return refreshFrequencies.OrderBy(rate => Math.Abs(rate - averageFps)).First();
        }

        /// <summary>
        /// Called on every counted AutoPilot tick. The target is re-picked only on an FPS jump
        /// larger than HysteresisThreshold, and the display switches only after
        /// RequiredStableCycles ticks without such a jump and only when the target differs from the
        /// profile's current rate.
        /// </summary>
        public static void UpdateRefreshRate(double currentAverageFps)
        {
            if (refreshFrequencies.Count == 0)
            {
                PlatformLog.Log($"[{_tag}] - refresh Frequencies empty.");
                return;
            }

            int recommended = GetRecommendedRefreshRate(currentAverageFps, powerSavingMode: false);

            // The first call only sets the baseline and target; the display is not changed.
            if (lastAverageFps < 0)
            {
                lastAverageFps = currentAverageFps;
                stableCounter = 1;
                TargetRefreshRate = recommended;
                return;
            }

            // Solo reinicia estabilidad si hay cambio SIGNIFICATIVO de FPS
            if (Math.Abs(currentAverageFps - lastAverageFps) > HysteresisThreshold)
            {
                // A jump over 10 FPS moves the baseline and target and restarts the count; smaller
                // samples keep the old baseline, so drift adds up against it. For a baseline of
                // 60, a sample of 66 counts as stable, while 72 is 12 away and resets.
                stableCounter = 1;
                lastAverageFps = currentAverageFps;
                TargetRefreshRate = recommended;
            }
            else
            {
                // Counts a sample within the threshold of the baseline; the target stays as last
                // picked.
                stableCounter++;
            }

            PlatformLog.Log($"[{_tag}] - UpdateRefreshRate {stableCounter} recommended:{recommended} lastAverageFps:{lastAverageFps}");

            // After a switch the count restarts at 0, so another switch needs another 30 stable
            // ticks.
            if (stableCounter >= RequiredStableCycles && TargetRefreshRate != ProfileRuntime.Global.CurrentRefreshRate)
            {
                PlatformLog.Log($"[{_tag}] - Modifying Refresh Rate {CurrentRefreshRate} Hz -> {TargetRefreshRate} Hz");
                CurrentRefreshRate = TargetRefreshRate; // CurrentRefreshRate es Virtual mientras que en perfil es el real
                ProfileRuntime.Global.CurrentRefreshRate = TargetRefreshRate;
                PlatformLog.Log($"[{_tag}] - UpdateRefreshRate Cur:{ProfileRuntime.Global.CurrentRefreshRate}Hz  Sel:{ProfileRuntime.Effective.SelectedRefreshRate}Hz");

                stableCounter = 0;

                GPUManager.ChangeRefreshRate(CurrentRefreshRate);
            }
        }

        /// <summary>
        /// Clears the shortfall and both floor and ceiling flags so steps may move the limit either
        /// way again; the lowered CurrentFPSTarget is left as it is.
        /// </summary>
        public static void ResetGameCantReachFPS()
        {
            GameCantReachFPS = false;
            ReachedLowestTDP = false;
            ReachedMaxTDP = false;
        }

        /// <summary>
        /// Processes one metrics sample. Being async void, it does not pass exceptions back to its
        /// caller; the finally block still releases the semaphore.
        /// </summary>
        public static async void AutoPilot(SystemMetrics _systemMetrics)
        {
            if (!StartedAutoPilot)
                return;

            // WaitAsync(0) returns false at once when another tick holds the semaphore, so
            // overlapping samples are dropped rather than queued.
            if (!await _semaphore.WaitAsync(0)) return; // si ya hay un tick en curso, sale de una
            try
            {
                // Samples older than 2 seconds end the tick before autopilotCounter moves.
                if ((DateTime.UtcNow - _systemMetrics.Timestamp).TotalSeconds > 2)
                {
                    return; // Discard outdated data
                }




                if (IsStreaming)
                {
                    // While streaming and while the limit still equals TDPMin, the TDP from
                    // PerformanceManager's silent values is applied directly; once AutoPilotTDP
                    // differs, this branch does nothing.
                    if (AutoPilotTDP == TDPMin)
                    {
                        double[] _savevalues = PerformanceManager.GetSilentValues();
                        AutoPilotTDP = _savevalues[(int)PerformanceManager.Mode.TDP];
                        PerformanceManager.SetTDP(AutoPilotTDP);
                    }
                }

                // Without the hook there is no FPS source, so the tick ends before the counter
                // moves.
                if (!RTSSController.Instance.IsHooked)
                    return;

                autopilotCounter += 1;

                // The cast truncates, so 59.9 FPS becomes 59; zero or negative readings end the
                // tick.
                int fpsRounded = (int)_systemMetrics.Fps;

                if (fpsRounded <= 0)
                    return;

                // The evaluator is fed every tick, but its result is read only on decision ticks.
                SimpleTdpEvaluator.DecisionResult tdpRes = simpleTdpEvaluator.TickUpdate(fpsRounded);



                if (autopilotCounter % 2 == 0)
                {
                    PlatformLog.Log($"[{_tag}] - AutoPilot - fps:{fpsRounded} decision:{tdpRes} curTDP:{PerformanceManager.currentTDP} StartedAutoPilot:{StartedAutoPilot} BRITEZA ref id: {RuntimeHelpers.GetHashCode(ZDAppSettings.Settings)} Cur:{ProfileRuntime.Global.CurrentRefreshRate}Hz  Sel:{ProfileRuntime.Effective.SelectedRefreshRate}Hz");

                }

                // With Afmf set, the perceived rate is double the measured one, so 45 FPS counts
                // as 90 against the target.
                int perceivedFps = _systemMetrics.Afmf ? (int)(_systemMetrics.Fps * 2) : (int)(_systemMetrics.Fps);


                fpsSmoother.Update(fpsRounded);
                perceivedFpsSmoother.Update(perceivedFps);
                frametimeSmoother.Update(_systemMetrics.Frametime);

                // Once full at ten entries, each added sample removes the oldest.
                perceivedFpsBuffer.Add(perceivedFps);
                if (perceivedFpsBuffer.Count > 10)
                    perceivedFpsBuffer.RemoveAt(0);

                FpsBuffer.Add(fpsRounded);
                if (FpsBuffer.Count > 10)
                    FpsBuffer.RemoveAt(0);

                frametimeBuffer.Add(_systemMetrics.Frametime);
                if (frametimeBuffer.Count > 10)
                    frametimeBuffer.RemoveAt(0);


                // Resolution is expected as WIDTHxHEIGHT; the parts are parsed with int.Parse only
                // for model calls, where any other format throws.
                var resTokens = _systemMetrics.Resolution.ToLower().Split('x');
                double currentTDP = PerformanceManager.currentTDP;
                // Position of the limit within its range: with bounds 5 and 30 and a current limit
                // of 20, (20 − 5) / 25 = 0.6. Equal bounds divide by zero, which is handled below.
                double tdp_normalizado = (currentTDP - TDPMin) / (TDPMax - TDPMin);
                // Perceived FPS over the current target, so 54 / 60 = 0.9; any value below 0.9
                // counts as a shortfall.
                double fps_ratio = (double)perceivedFps / ProfileRuntime.Global.CurrentFPSTarget;


                // Compensar NaN/Infinito
                if (double.IsNaN(tdp_normalizado) || double.IsInfinity(tdp_normalizado))
                {
                    // A zero-width range gives NaN or infinity, and 0.001 replaces it before the
                    // comparisons below.
                    PlatformLog.Log($"[{_tag}] - GetAITDPAsync - tdp_normalizado Infinity");
                    tdp_normalizado = 0.001;
                }


          

                // The action stays mantener on non-decision ticks, so no TDP write happens at the
                // end of those ticks.
                string action = "mantener";

                // Averages at most the last ten perceived-FPS samples; the buffer holds at least
                // the current one.
                double averageFps = perceivedFpsBuffer.Average();

                bool change_to_AI_eval = false;

                // Set by a previous "set_tdp_val_0.1" action: the next decision tick restores the limit saved
                // before the drop and skips the model, so the low-power probe lasts only one
                // decision cycle.
                if (AutoPilotTDP01 && autopilotCounter == AUTOPILOT_CYCLE)
                {
                    // The restore skips the model, but the shortfall rules below can still replace
                    // the action with set_tdp_mid.
                    change_to_AI_eval = true;
                    currentTDP = AutoPilotTDPSave;
                    action = "restaurar_tdp";
                    AutoPilotTDP01 = false;
                }


                if (autopilotCounter == AUTOPILOT_CYCLE)
                {
                    // When the baseline is first seeded, the comparison below sees no change, so
                    // the counter goes from 1 to 2 on that same tick.
                    if (ap_lastAverageFps < 0)
                    {
                        ap_lastAverageFps = averageFps;
                        ap_stableCounter = 1;
                    }

                    // Solo reinicia estabilidad si hay cambio SIGNIFICATIVO de FPS
                    if (Math.Abs(averageFps - ap_lastAverageFps) > HysteresisThreshold)
                    {
                        ap_stableCounter = 1;
                        ap_lastAverageFps = averageFps;
                    }
                    else
                    {
                        ap_stableCounter++;
                    }


                    PlatformLog.Log($"[{_tag}] - Auto tick - stable:{ap_stableCounter} lastAverageFps:{ap_lastAverageFps}");

                    // A shortfall with the limit already at 70% or more of its range is accepted
                    // at once; below 70% it must persist for RequiredStableCycles decision ticks.
                    // In both cases the target becomes the floored average (47.8 gives 47), the
                    // ceiling is recorded and the limit goes to set_tdp_mid.
                    if ((tdp_normalizado >= 0.7) && (!GameCantReachFPS) && (fps_ratio < 0.9))
                    {
                        GameCantReachFPS = true;
                        GameAvgFPS = Math.Floor(averageFps);
                        ProfileRuntime.Global.CurrentFPSTarget = (int)Math.Floor(averageFps);
                        change_to_AI_eval = true;
                        action = "set_tdp_mid";

                        SetMaxTDP(tdpRes, currentTDP);

                        PlatformLog.Log($"[{_tag}] - Setting new Target FPS:{GameAvgFPS}");
                        ap_stableCounter = 0;
                    }
                    else if ((tdp_normalizado < 0.7) && (ap_stableCounter >= RequiredStableCycles) && (!GameCantReachFPS) && (fps_ratio < 0.9))
                    {
                        GameCantReachFPS = true;
                        GameAvgFPS = Math.Floor(averageFps);
                        ProfileRuntime.Global.CurrentFPSTarget = (int)Math.Floor(averageFps);
                        change_to_AI_eval = true;
                        action = "set_tdp_mid";

                        PlatformLog.Log($"[AutoPilot] - TDP < 0.70 - Setting new Target FPS:{GameAvgFPS}");

                        SetMaxTDP(tdpRes, currentTDP);
                        ap_stableCounter = 0;
                    }


                    // After a shortfall, the lowered profile-wide target replaces the user's
                    // selected one.
                    int targetFPS = GameCantReachFPS ? ProfileRuntime.Global.CurrentFPSTarget : ProfileRuntime.Effective.SelectedFPSTarget;

                    if (!change_to_AI_eval)
                    {
                        // The model receives rolling averages plus the latest sample values; a
                        // nointernet reply switches this decision to the offline rules.
                        action = await AutopilotClient.GetAITDPAsync(
                        targetFPS,                        // FPS objetivo
                        frametimeBuffer.Average(),        // frame_time
                        FpsBuffer.Average(),              // fps_promedio
                        perceivedFpsBuffer.Average(),     // perceived fps_promedio
                        (int)_systemMetrics.GpuUsage,     // gpu_usage
                        (int)_systemMetrics.GpuClock,     // gpu_clock
                        (int)_systemMetrics.GpuTemperature, // gpu_temp
                        (int)_systemMetrics.CpuUsage,     // cpu_usage
                        (int)_systemMetrics.CpuClock,     // cpu_clock
                        (int)_systemMetrics.CpuTemperature, // cpu_temp
                        int.Parse(resTokens[0]),          // res1
                        int.Parse(resTokens[1]),          // res2
                        _systemMetrics.RefreshRate,       // refresh_hz
                        TDPMin,                           // tdp_min
                        TDPMax                            // tdp_max
                    );

                        if (action == "nointernet")
                        {
                            action = GetActionOff(fps_ratio, tdp_normalizado, _systemMetrics);
                        }
                    }

          


                    PlatformLog.Log($"[AutoPilot] - eval:{tdpRes} model decision:{action}");


                    // The previous action is judged before the new one is applied. After a
                    // lowering, the limit then in force (last applied, else current) becomes the
                    // floor, and a Failure marks the floor as reached; after a raise, SetMaxTDP
                    // records the ceiling the same way.
                    switch (LastIAAction)
                    {
                        case "bajar_tdp":
                            if (AutoPilotTDPPrev != 0)
                            {
                                AutoPilotTDPLowest = AutoPilotTDPPrev;
                            }
                            else
                            {
                                AutoPilotTDPLowest = currentTDP;
                            }

                            if (tdpRes == SimpleTdpEvaluator.DecisionResult.Failure)
                            {
                                ReachedLowestTDP = true;
                            }

                            break;
                        case "subir_tdp":
                            SetMaxTDP(tdpRes, currentTDP);
                            break;
                    }

                    // Steps are 1 either way. A repeat of a step whose last attempt failed, or a
                    // step past a reached floor or ceiling, leaves the limit unchanged. Unlisted
                    // actions such as mantener and restaurar_tdp keep currentTDP, which for
                    // restaurar_tdp is the saved value.
                    switch (action)
                    {
                        case "bajar_tdp":
                            if ((LastIAAction == "bajar_tdp") &&
                                (tdpRes == SimpleTdpEvaluator.DecisionResult.Failure))
                            {

                                PlatformLog.Log($"[AutoPilot] - Lower TDP prev Test failure AutoPilotTDPPrev:{AutoPilotTDPPrev} CurrentTDP:{currentTDP}");
                                break;
                            }

                            if (ReachedLowestTDP)
                            {
                                break;
                            }
                            currentTDP -= 1;
                            break;
                        case "subir_tdp":
                            if ((LastIAAction == "subir_tdp") 
                                && (tdpRes == SimpleTdpEvaluator.DecisionResult.Failure))
                            {

                                PlatformLog.Log($"[AutoPilot] - Increase TDP prev Test failure AutoPilotTDPPrev:{AutoPilotTDPPrev} CurrentTDP:{currentTDP}");
                                break;
                            }
                            if (ReachedMaxTDP)
                            {
                                break;
                            }
                            currentTDP += 1;
                            break;
                        // Goes back to the recorded floor when one exists, else to the midpoint.
                        case "set_tdp_mid":
                            currentTDP = AutoPilotTDPLowest != 0 ? AutoPilotTDPLowest : TDPMid;
                            break;
                        case "set_tdp_val_0.1":
                            AutoPilotTDPSave = currentTDP;
                            AutoPilotTDP01 = true;
                            // Drops to 10% of the range: with bounds 5 and 30, 0.1 × 25 + 5 = 7.5.
                            // The saved limit is restored on the next decision tick.
                            currentTDP = 0.1 * (TDPMax - TDPMin) + TDPMin;
                            break;
                    }

                    LastIAAction = action;

                    // Every chosen value is clamped to the bounds, and the floor tracker follows
                    // any clamped value below it.
                    AutoPilotTDP = Math.Clamp(currentTDP, TDPMin, TDPMax);

                    if (AutoPilotTDP < AutoPilotTDPLowest)
                    {
                        AutoPilotTDPLowest = AutoPilotTDP;
                    }

                    PlatformLog.Log($"[AutoPilot] - action:{action} TargetFPS:{targetFPS} TDP:{currentTDP} AutoPilotTDP:{AutoPilotTDP}");
                }

                // Resets after the decision tick at 16, so the next tick counts from 1.
                if (autopilotCounter > COUNTER_AUTOPILOT)
                {
                    autopilotCounter = 0;
                }

                // Runs every counted tick, not just on decision ticks.
                UpdateRefreshRate(averageFps);

                // A write happens only when the action is not mantener and the clamped value
                // differs from the last applied one; the evaluator is notified after each write,
                // so its next verdict concerns the new limit.
                if ((action != "mantener") && (AutoPilotTDP != AutoPilotTDPPrev))
                {
                    PlatformLog.Log($"[AutoPilot] - Autopilot - Setting TDP:{AutoPilotTDP}");
                    PerformanceManager.SetTDP(AutoPilotTDP);
                    simpleTdpEvaluator.OnTdpChanged();
                    AutoPilotTDPPrev = AutoPilotTDP;
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }
        /// <summary>
        /// Records the ceiling as the last applied limit, or the given one before any apply, and
        /// marks it reached on an evaluator Failure; it does not change the limit itself.
        /// </summary>
        private static void SetMaxTDP(SimpleTdpEvaluator.DecisionResult tdpRes, double tdp)
        {
            if (AutoPilotTDPPrev != 0)
            {
                AutoPilotTDPMax = AutoPilotTDPPrev;
            }
            else
            {
                AutoPilotTDPMax = tdp;
            }
            if (tdpRes == SimpleTdpEvaluator.DecisionResult.Failure)
            {
                ReachedMaxTDP = true;
            }
            PlatformLog.Log($"[AutoPilot] - SetMaxTDP AutoPilotTDPPrev:{AutoPilotTDPPrev} AutoPilotTDPMax:{AutoPilotTDPMax} CurrentTDP:{tdp}");
        }

        /// <summary>
        /// Rules run in order, and the first match wins. With fps_ratio at 1.0, the limit at 0.5 of
        /// its range, GPU at 10% and CPU at 5%, the first rule returns bajar_tdp, not
        /// set_tdp_val_0.1. No rule here returns subir_tdp.
        /// </summary>
        private static string GetAction(double fps_ratio, double tdp_normalizado, SystemMetrics _systemMetrics)
        {
            if ((fps_ratio >= 0.98) &&
                (tdp_normalizado > 0.45) && (_systemMetrics.GpuUsage < 75))
                return "bajar_tdp";


            if ((_systemMetrics.GpuUsage < 20) && (_systemMetrics.CpuUsage < 10))
                return "set_tdp_val_0.1";


            // supera target ‚Üí bajar TDP
            if (fps_ratio >= 1.05 && tdp_normalizado >= 0.7)
                return "bajar_tdp";
            // Supera el target pero va por debajo de 0.7 TDP normalizado
            if (fps_ratio >= 1.05 && tdp_normalizado < 0.7)
                return "bajar_tdp";

            // rendimiento √≥ptimo ‚Üí mantener -- bajar TDP
            if (fps_ratio >= 0.99 && tdp_normalizado >= 0.7 && _systemMetrics.GpuUsage < 75)
                return "bajar_tdp";

            // cuello de botella ‚Üí IMPORTANTE PARA NO QUEMAR EL SISTEMA 
            if (fps_ratio < 0.9 && _systemMetrics.GpuUsage > 90 && _systemMetrics.CpuUsage > 50 && tdp_normalizado >= 0.7 ) // Lo dejo por seguridad en el bus
                return "bajar_tdp";

            // en cualquier otro caso
            return "mantener";
        }

        /// <summary>
        /// Offline rules used when the model reports no internet. The raw ratio is first passed
        /// through the shared fpsRatioSmoother instance, and any rule that changes the limit also
        /// needs the 5-second cooldown to have passed. Smoothed ratios from 0.95 up to 1.03 always
        /// return mantener.
        /// </summary>
        private static string GetActionOff(double fps_ratio_raw, double tdp_normalizado, SystemMetrics m)
        {
            // suavizamos un poco la se√±al de entrada
            double r = fpsRatioSmoother.Update(fps_ratio_raw);

            var now = DateTime.UtcNow;
            // _noNetLastChange starts at MinValue, so the first call can always change the limit.
            bool canChange = (now - _noNetLastChange) >= _noNetCooldown;

            // 0) Juego muy ligero -> colapsar power al m√≠nimo
             if (m.GpuUsage < 15 && m.CpuUsage < 8 && r > 1.0 && canChange)

            {
                // A very light load with FPS above target collapses the limit, and AutoPilot
                // restores it on the following decision tick.
                _noNetLastChange = now;
                return "set_tdp_val_0.1";
            }

            // ----------------------------
            // ZONA "BAJO TARGET" (r < 0.95)
            // ----------------------------
            if (r < 0.95)
            {
                // Cuello de botella GPU fuerte -> liberar CPU/PCIe
                if (m.GpuUsage >= 85)
                {
                    
                    // This is the only case here that asks to raise the limit: under 95% of target
                    // with GPU at 85% or more.
                    if (canChange)
                    {
                        _noNetLastChange = now;
                        return "subir_tdp";   // <-- esto hace +1W para el PC, no el juego
                    }
                    return "mantener";
                }

                // Bajo target sin cuello claro ‚Üí no hacer nada, dejar actuar a la IA principal
                return "mantener";
            }

            // seguimiento FPS
            if (r > 1.05 && tdp_normalizado >= 0.4 && m.GpuUsage <= 70)
            {
                // Above 105% with at least 40% of the range in use and GPU at or below 70%, the
                // limit is lowered. Samples failing the GPU or range test move on to the
                // over-target rule.
                if (canChange)
                {
                    _noNetLastChange = now;
                    return "bajar_tdp";
                }
                return "mantener";
            }

            // ----------------------------
            // ZONA "FPS LIMITER" (0.97‚Äì1.03)
            // ----------------------------
            if (r >= 0.97 && r <= 1.03)
            {
                // Si ya estamos en FPS objetivo, no toques nada
                return "mantener";
            }

            // ----------------------------
            // ZONA "SOBRE TARGET" (r > 1.03)
            // ----------------------------
            if (r > 1.03 && canChange)
            {
                // Hay margen y no estamos limitados por GPU (60-70% ni de broma est√° limitado)
                if (m.GpuUsage < 60 && tdp_normalizado > 0.5)
                {
                    // Samples above 1.05 that reach this point had GPU over 70% or under 40% of
                    // the range, so this lowers only between 1.03 and 1.05, and then only with GPU
                    // under 60% and more than half the range in use.
                    _noNetLastChange = now; //Reset Cooldown
                    return "bajar_tdp";
                }

                // Si la GPU est√° entre 60‚Äì90%, asumimos que el TDP est√° haciendo algo √∫til, no tocamos
                return "mantener";
            }



            // fallback
            return "mantener";
        }
    }
}
