using System.Collections.Generic;
using System.Linq;

namespace BRITEZA.PlatformControl.AutoPilot
{
    /// <summary>
    /// Judges the last TDP change by the frame rate: the average of the samples taken before the
    /// change is the baseline, and once a full window of samples has come in after it, a fall of
    /// more than threshold (e.g. 0.07 = 7 %) below the baseline is a Failure, anything else a
    /// Success. The verdict stays until the next change.
    /// </summary>
    public sealed class SimpleTdpEvaluator
    {
        public enum DecisionResult
        {
            NoChange,
            Evaluating,
            Success,
            Failure
        }

        private const int Window = 10;

        private readonly double _threshold;
        private readonly List<int> _samples = new();
        private double? _baseline;
        private DecisionResult _last = DecisionResult.NoChange;

        public SimpleTdpEvaluator(double threshold)
        {
            _threshold = threshold;
        }

        public DecisionResult TickUpdate(int fps)
        {
            _samples.Add(fps);
            if (_samples.Count > Window)
                _samples.RemoveAt(0);

            if (_baseline == null)
                return _last;

            if (_samples.Count < Window)
                return DecisionResult.Evaluating;

            _last = _samples.Average() < _baseline.Value * (1 - _threshold)
                ? DecisionResult.Failure
                : DecisionResult.Success;
            _baseline = null;
            return _last;
        }

        /// <summary>
        /// Takes the samples so far as the baseline and starts a fresh window. With no samples yet
        /// there is nothing to compare against, so the change is not judged.
        /// </summary>
        public void OnTdpChanged()
        {
            _baseline = _samples.Count > 0 ? _samples.Average() : null;
            _samples.Clear();
            _last = _baseline == null ? DecisionResult.NoChange : DecisionResult.Evaluating;
        }
    }
}
