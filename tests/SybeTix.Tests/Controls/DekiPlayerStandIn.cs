// Test helper: Deki/AnimationManager drives SybeTix.Controls.DekiPlayer, a WPF control that draws
// Lottie clips through Skottie. This one loads a clip file as DekiPlayer does (duration
// (op - ip) / fr; each marker's "cm" name at its "tm" frame, in seconds) and Advance plays time on
// and raises Tick as a paint does; AnimationManager also asks WPF's SystemParameters.
using System.Text.Json;

namespace SybeTix.Controls
{
    public class DekiPlayer
    {
        private readonly Dictionary<string, double> _markers = new();

        public double Duration { get; private set; }
        public double CurrentTime { get; private set; }
        public IReadOnlyDictionary<string, double> Markers => _markers;
        public double Speed { get; set; } = 1.0;
        public bool IsPaused { get; set; }
        public bool Loop { get; set; }
        public event EventHandler<double> Tick;

        public void Load(string clipPath)
        {
            _markers.Clear();
            CurrentTime = 0;
            using var doc = JsonDocument.Parse(File.ReadAllText(clipPath));
            var root = doc.RootElement;
            double fps = root.GetProperty("fr").GetDouble();
            Duration = (root.GetProperty("op").GetDouble() - root.GetProperty("ip").GetDouble()) / fps;
            if (root.TryGetProperty("markers", out var markers))
                foreach (var m in markers.EnumerateArray())
                    _markers[m.GetProperty("cm").GetString()] = m.GetProperty("tm").GetDouble() / fps;
        }

        public void SeekTo(double seconds) => CurrentTime = Math.Clamp(seconds, 0, Duration);

        public void Advance(double seconds)
        {
            if (!IsPaused) CurrentTime = Math.Min(CurrentTime + seconds * Speed, Duration);
            Tick?.Invoke(this, CurrentTime);
        }
    }
}

namespace System.Windows
{
    internal static class SystemParameters
    {
        public static bool ClientAreaAnimation => true;
    }
}
