/*
 * Holds the device's TDP range and presets as static state, and turns a requested slow limit into
 * stapm, slow and fast limits for the processor. The static constructor records the detected
 * device. StartAsync or Start then fetch the processor and call CalculateTDPLimits, so that
 * Calculate clamps to the device's range. Step changes and direct sets go through TrySetTDP, which
 * checks a write block, the ControlTDP setting, the device and a 300 ms cooldown. SetTDPByProfile
 * and SleepTDPValues call the processor directly. currentTDP holds the last requested slow limit
 * that step changes start from.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BRITEZA.PlatformControl.AutoPilot;
using BRITEZA.PlatformControl.Devices;
using BRITEZA.PlatformControl.Interface;
using BRITEZA.PlatformControl.Logging;
using BRITEZA.PlatformControl.Managers;
using BRITEZA.PlatformControl.Processor;
using BRITEZA.PlatformControl.Settings.Profiles;

namespace BRITEZA.PlatformControl.Performance
{
    public static class PerformanceManager
    {
        private static string _tag = "PerformanceManager";

        // Variables
        private static string _detectedDevice = "";

        // TDP Table
        public static float TDP_MIN = 10;
        /// <summary>
        /// These starting range values remain for any device that the switch in CalculateTDPLimits
        /// does not list, since it has no default branch; listed devices overwrite them.
        /// </summary>
        public static float TDP_MAX = 30;
        public static float TDP_MID = 18;

        // Special TDPs
        public static float TDP_S_SILENT = 8;
        /// <summary>
        /// Every CalculateTDPLimits call resets the presets to 13, 17 and 25 before the device
        /// cases run, so these starting values hold only until it first runs.
        /// </summary>
        public static float TDP_S_BALANCED = 15;
        public static float TDP_S_PERFORMANCE = 20;
        /// <summary>
        /// Midpoint of the range, computed in CalculateTDPLimits and applied by SetBalancedTDP; the
        /// starting 1 is replaced on the first call.
        /// </summary>
        public static float TDP_MIN_EFECT = 1;

        // Current info
        public static float currentTDP = 0;
        public static bool currentAFMF = false;

        /// <summary>
        /// Set by both Start and StartAsync, but only Start reads it to return early.
        /// </summary>
        private static bool IsInitialized = false;
        /// <summary>
        /// Stays null until Start or StartAsync; every write path checks for null and then skips
        /// the hardware call.
        /// </summary>
        static IProcessor _processor;

        // --- Readiness / concurrency ---
        private static readonly SemaphoreSlim _initGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Read and set only while _initGate is held, so concurrent InitializeAsync callers run its
        /// body once.
        /// </summary>
        private static volatile bool _initialized = false;
        /// <summary>
        /// Read and set only by StartAsync.
        /// </summary>
        private static volatile bool _started = false;
        /// <summary>
        /// Completed by whichever of InitializeAsync or StartAsync runs first; TrySetResult turns
        /// the later call into a no-op, and awaiting continuations run off the completing thread.
        /// </summary>
        private static readonly TaskCompletionSource _readyTcs = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // Anti-spam / debounce
        private static DateTime lastTDPRequestTime = DateTime.MinValue;
        /// <summary>
        /// Measured against lastTDPRequestTime, which is stamped only when a request is accepted
        /// (even with a null _processor), so deferred calls do not push the window forward.
        /// </summary>
        private static readonly TimeSpan TDPRequestCooldown = TimeSpan.FromMilliseconds(300);
        /// <summary>
        /// 0 or 1, switched with Interlocked so at most one delayed retry is queued at a time.
        /// </summary>
        private static int _tdpRetryPending;

        /// <summary>
        /// Index into the arrays of GetSilentValues and its siblings: TDP is the slow limit.
        /// </summary>
        public enum Mode
        {
            TDP = 0
        }

        static PerformanceManager()
        {
            // Runs once, on first use of the class, so the device name is fixed before
            // CalculateTDPLimits or any write path reads it.
            _detectedDevice = ZDDeviceManager.GetDetectedDevice();
        }

        /// <summary>Completes when the service has been fully initialized.</summary>
        public static Task Ready => _readyTcs.Task;

        /// <summary>
        /// Idempotent, concurrency-safe init. Safe to call multiple times.
        /// </summary>
        public static async Task InitializeAsync(CancellationToken ct = default)
        {
            // If cancellation throws here, it does so before the try block, so the gate is not
            // taken and Ready is left untouched.
            await _initGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (_initialized)
                    return;
                _initialized = true;

                _readyTcs.TrySetResult(); // mark Ready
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
        /// Idempotent start. Obtains processor and marks Ready.
        /// </summary>
        public static async Task StartAsync(CancellationToken ct = default)
        {
            // A later Start call returns early through IsInitialized rather than this flag.
            if (_started)
                return;
            _started = true;

            // The processor is fetched once; all later writes use this reference.
            _processor = ProcessorManager.GetProcessor();
            // The device's range and presets, before the first SetTDPByProfile.
            CalculateTDPLimits();
            IsInitialized = true;

            PlatformLog.Log($"[{_tag}] - StartAsync has started ({_detectedDevice}: {TDP_MIN}-{TDP_MAX} W)");

            _readyTcs.TrySetResult(); // mark Ready
        }

        /// <summary>
        /// Legacy synchronous Start for backward compatibility.
        /// Prefer StartAsync().
        /// </summary>
        public static void Start()
        {
            // Returns early if Start or StartAsync already ran, as both set IsInitialized; unlike
            // StartAsync, this path does not complete Ready.
            if (IsInitialized)
                return;

            _processor = ProcessorManager.GetProcessor();
            CalculateTDPLimits();
            IsInitialized = true;
            PlatformLog.Log($"[{_tag}] - has started");
        }

        /// <summary>
        /// Sets the TDP limits and preset values for the detected device.
        /// </summary>
        public static void CalculateTDPLimits()
        {
            // The presets are reset first, so device cases that set only the range, such as
            // ROGAllyX and the AntecCoreHS group, get 13, 17 and 25 W.
            TDP_S_SILENT = 13;
            TDP_S_BALANCED = 17;
            TDP_S_PERFORMANCE = 25;

            switch (_detectedDevice)
            {
                case "LegionGo":
                    TDP_MIN = 7;
                    TDP_MAX = 30;
                    TDP_MID = 18;
                    TDP_S_SILENT = 8;
                    TDP_S_BALANCED = 18;
                    TDP_S_PERFORMANCE = 25;
                    break;
                case "LegionGoS":
                    TDP_MIN = 5;
                    TDP_MAX = 30;
                    TDP_MID = 15;
                    TDP_S_SILENT = 6;
                    TDP_S_BALANCED = 15;
                    TDP_S_PERFORMANCE = 25;
                    break;
                case "ROGAlly":
                case "ROGXboxAlly":
                    TDP_MIN = 9;
                    TDP_MAX = 30;
                    TDP_MID = 15;
                    TDP_S_SILENT = 6;
                    TDP_S_BALANCED = 15;
                    TDP_S_PERFORMANCE = 25;
                    break;
                case "ROGAllyX":
                case "ROGXboxAllyX":
                    TDP_MIN = 9;
                    TDP_MAX = 30;
                    TDP_MID = 17;
                    break;
                case "SteamDeck":
                    TDP_MIN = 6;
                    TDP_MAX = 15;
                    TDP_MID = 10;
                    TDP_S_SILENT = 7;
                    TDP_S_BALANCED = 10;
                    TDP_S_PERFORMANCE = 15;
                    break;
                case "ROGFlowZ13":
                    TDP_MIN = 35;
                    TDP_MAX = 93;
                    TDP_MID = 55;
                    TDP_S_SILENT = 37;
                    TDP_S_BALANCED = 47;
                    TDP_S_PERFORMANCE = 90;
                    break;
                case "AntecCoreHS":
                case "OnexflyF1Pro":
                case "GPDWinMini":
                case "AYANEOAirPlus":
                    TDP_MIN = 5;
                    TDP_MAX = 30;
                    TDP_MID = 16;
                    break;
            }

            // Midpoint of the range, rounded down. LegionGo gives 7 + floor(23 / 2) = 7 + 11 = 18,
            // and SteamDeck gives 6 + floor(4.5) = 10; the subtraction and division run in float
            // before Math.Floor.
            TDP_MIN_EFECT = (float)(TDP_MIN + Math.Floor((double)((TDP_MAX - TDP_MIN) / 2)));
        }

        /// <summary>
        /// Decreases the current TDP if above minimum
        /// </summary>
        public static void DecreaseTDP()
        {
            // Steps of 1 W. A fractional value can step below TDP_MIN, e.g. 7.5 to 6.5 on
            // LegionGo, and Calculate clamps it back to 7 for the write.
            if (currentTDP > TDP_MIN)
            {
                currentTDP = currentTDP - 1;
                PlatformLog.Log($"[{_tag}] - DecreaseTDP - {currentTDP}");
                TrySetTDP();
            }
        }

        /// <summary>
        /// Increments the current TDP if below maximum
        /// </summary>
        public static void IncrementTDP()
        {
            // currentTDP starts at 0, so before any profile or SetTDP an increment yields 1, which
            // Calculate raises to TDP_MIN when writing.
            if (currentTDP < TDP_MAX)
            {
                currentTDP = currentTDP + 1;
                PlatformLog.Log($"[{_tag}] - IncrementTDP - {currentTDP}");
                TrySetTDP();
            }
        }

        /// <summary>
        /// null means writes are allowed. Nothing here clears it once set, and BlockTdpWrites turns
        /// a null reason into an empty string so the block still applies.
        /// </summary>
        private static volatile string _tdpWritesBlockedBy;

        /// <summary>
        /// From here on no TDP reaches the processor (exit path), so limits restored after this
        /// call stay as they are.
        /// </summary>
        public static void BlockTdpWrites(string reason)
        {
            _tdpWritesBlockedBy = reason ?? "";
            PlatformLog.Log($"[{_tag}] - BlockTdpWrites - {reason}");
        }

        public static void SetBalancedTDP()
        {
            // Sends the range midpoint, e.g. 18 W on LegionGo, through the same checks and
            // cooldown as other writes.
            currentTDP = TDP_MIN_EFECT;
            TrySetTDP();
        }

        public static void SetTDP(double tdp)
        {
            // No clamping here: currentTDP keeps the value as given, and only the limits written
            // to the processor are clamped by Calculate.
            currentTDP = (float)tdp;
            TrySetTDP();
        }

        /// <summary>
        /// Attempts to set the TDP using the current processor.
        /// </summary>
        private static void TrySetTDP()
        {
            // Checks run in order: write block, ControlTDP setting, then GenericPC. Each returns
            // without touching currentTDP or the cooldown timer.
            if (_tdpWritesBlockedBy != null)
            {
                PlatformLog.Log($"[{_tag}] - TrySetTDP - TDP writes blocked ({_tdpWritesBlockedBy})");
                return;
            }

            if (!ProfileRuntime.Global.ControlTDP)
            {
                PlatformLog.Log($"[{_tag}] - TrySetTDP - Can't change TDP as Control TDP is false in Settings");
                return;
            }

            if (_detectedDevice == "GenericPC")
            {
                PlatformLog.Log($"[{_tag}] - TrySetTDP - TDP Control skipped due to GenericPC detection");
                return;
            }

            // Requests inside 300 ms of the last accepted one are held: one retry after the
            // cooldown sends currentTDP as it then stands, so a burst of Increment calls ends on
            // its last value.
            if (DateTime.Now - lastTDPRequestTime >= TDPRequestCooldown)
            {
                if (_processor != null)
                {
                    // Uses a 0.9 stapm factor and a 1.25 fast factor, e.g. 20 W on LegionGo gives
                    // stapm 18, slow 20 and fast 25. SetTDP takes stapm, slow, fast in that order,
                    // and the int casts drop fractions.
                    TdpProfile profile = Calculate(currentTDP, 0.9f, 1.25f);
                    _processor.SetTDP((int)profile.Stapm, (int)profile.Slow, (int)profile.Fast);
                }

                lastTDPRequestTime = DateTime.Now;
            }
            else
            {
                PlatformLog.Log($"[{_tag}] - TrySetTDP - RequestTDP deferred due to cooldown.");
                // Exchange returns 0 only for the first deferred call; later ones in the window
                // rely on the single retry. The flag is cleared before the retry calls TrySetTDP,
                // so a retry landing inside a fresh cooldown can queue another.
                if (Interlocked.Exchange(ref _tdpRetryPending, 1) == 0)
                    Task.Delay(TDPRequestCooldown).ContinueWith(_ => { _tdpRetryPending = 0; TrySetTDP(); });
            }
        }

        /// <summary>
        /// Clamps slow to the device range first, derives stapm and fast from the clamped value,
        /// then clamps those too. On SteamDeck (6 to 15 W) with slow 15, stapm is 13.5 and fast is
        /// 18.75, clamped to 15.
        /// </summary>
        public static TdpProfile Calculate(float slow, float stapmFactor = 1.0f, float fastFactor = 1.25f)
        {
            // Ensure SLOW is clamped
            slow = Math.Clamp(slow, TDP_MIN, TDP_MAX);

            // Compute dynamic values
            float stapm = slow * stapmFactor;
            float fast = slow * fastFactor;

            // Clamp everything to device range
            stapm = Math.Clamp(stapm, TDP_MIN, TDP_MAX);
            fast = Math.Clamp(fast, TDP_MIN, TDP_MAX);

            return new TdpProfile
            {
                Slow = slow,
                Stapm = stapm,
                Fast = fast
            };
        }

        public static double[] GetSilentValues()
        {
            // The array order is slow, stapm, fast, which differs from the stapm, slow, fast
            // argument order of the processor's SetTDP; SetTDPByProfile reorders them.
            double[] tdpValues = new double[3];

            TdpProfile profile = Calculate(TDP_S_SILENT, 0.9f, 1.25f);

            tdpValues[0] = profile.Slow;
            tdpValues[1] = profile.Stapm;
            tdpValues[2] = profile.Fast;

            return tdpValues;
        }

        public static double[] GetBalancedValues()
        {
            double[] tdpValues = new double[3];

            TdpProfile profile = Calculate(TDP_S_BALANCED, 0.9f, 1.25f);

            tdpValues[0] = profile.Slow;
            tdpValues[1] = profile.Stapm;
            tdpValues[2] = profile.Fast;

            return tdpValues;
        }

        /// <summary>
        /// Same as the silent values but with the performance preset; on ROGFlowZ13, 90 W gives
        /// stapm 81 and fast 112.5, clamped to 93.
        /// </summary>
        public static double[] GetPerformanceValues()
        {
            double[] tdpValues = new double[3];

            TdpProfile profile = Calculate(TDP_S_PERFORMANCE, 0.9f, 1.25f);
            tdpValues[0] = profile.Slow;
            tdpValues[1] = profile.Stapm;
            tdpValues[2] = profile.Fast;

            return tdpValues;
        }

        /// <summary>
        /// Built from TDP_MID with the same factors; SetTDPByProfile uses only its slow entry.
        /// </summary>
        public static double[] GetAutoPilotValues()
        {
            double[] tdpValues = new double[3];
            TdpProfile profile = Calculate(TDP_MID, 0.9f, 1.25f);
            tdpValues[0] = profile.Slow;
            tdpValues[1] = profile.Stapm;
            tdpValues[2] = profile.Fast;
            return tdpValues;

        }

        public static void SetTDPByProfile()
        {
            // Returns before the autopilot is stopped, so nothing changes on this device.
            if (_detectedDevice == "GenericPC")
                return;

            // Stopped for every mode; only the autopilot case restarts it, and only while
            // AppStatus reports a running game.
            AutoPilotManager.StopAutoPilot();

            double stapm = 0;
            double slow = 0;
            double fast = 0;

            PlatformLog.Log($"[{_tag}] - SetTDPByProfile - TDPMode:{ProfileRuntime.Effective.TDPMode}");

            switch (ProfileRuntime.Effective.TDPMode)
            {
                case "silent":
                    {
                        double[] tdpValues = GetSilentValues();
                        slow = tdpValues[0];
                        stapm = tdpValues[1];
                        fast = tdpValues[2];
                        break;
                    }
                case "balanced":
                    {
                        double[] tdpValues = GetBalancedValues();
                        slow = tdpValues[0];
                        stapm = tdpValues[1];
                        fast = tdpValues[2];

                        break;
                    }
                case "performance":
                    {
                        double[] tdpValues = GetPerformanceValues();
                        slow = tdpValues[0];
                        stapm = tdpValues[1];
                        fast = tdpValues[2];

                        break;
                    }
                case "autopilot":
                    {
                        double[] tdpValues = GetAutoPilotValues();
                        slow = tdpValues[0];
                        // All three limits take the slow entry at index 0 rather than the computed
                        // stapm and fast.
                        stapm = tdpValues[0];
                        fast = tdpValues[0];
                        if (AppStatusManager.AppStatus == AppStatusManager.GameState.Running)
                        {
                            AutoPilotManager.StartAutoPilot();
                        }
                        break;
                    }
                case "custom":
                    {
                        // TDPVal is used as given for all three limits, without Calculate's
                        // factors or clamping.
                        slow = ProfileRuntime.Effective.TDPVal;
                        stapm = ProfileRuntime.Effective.TDPVal;
                        fast = ProfileRuntime.Effective.TDPVal;
                        break;
                    }
            }

            // Records the slow limit, so later IncrementTDP and DecreaseTDP step from the
            // profile's value.
            currentTDP = (float)slow;
            PlatformLog.Log($"[{_tag}] - RequestTDPByProfile - {_detectedDevice} TDPMode:{ProfileRuntime.Effective.TDPMode} - stapm:{stapm} slow:{slow} fast:{fast}");
            // Writes directly rather than through TrySetTDP, so the cooldown and its timer are not
            // involved.
            if (_processor != null) _processor.SetTDP((int)stapm, (int)slow, (int)fast);
        }

        public static void SleepTDPValues()
        {
            AutoPilotManager.StopAutoPilot();

            double stapm = 0;
            double slow = 0;
            double fast = 0;

            // All three limits go to the device minimum. currentTDP is left as it was, so the next
            // IncrementTDP or DecreaseTDP steps from the pre-sleep value.
            slow = PerformanceManager.TDP_MIN;
            stapm = PerformanceManager.TDP_MIN;
            fast = PerformanceManager.TDP_MIN;


            PlatformLog.Log($"[{_tag}] - SleepTDPValues - {_detectedDevice} SleepTDPValues");
            if (_processor != null) _processor.SetTDP((int)stapm, (int)slow, (int)fast);
        }


    }

    /// <summary>
    /// Three limits in watts, held as floats; callers cast each to int, dropping any fraction,
    /// before sending.
    /// </summary>
    public class TdpProfile
    {
        public float Slow { get; set; }
        public float Stapm { get; set; }
        public float Fast { get; set; }
    }
}
