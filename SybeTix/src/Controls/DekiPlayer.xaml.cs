/*
 * Plays a Lottie JSON clip with Skottie on a Skia element, advancing its own clock once per WPF
 * render frame. Load parses the clip and its named markers. The render loop adds elapsed time
 * scaled by Speed to the current time and wraps or clamps it. The paint handler seeks the
 * animation to that time, draws it and raises Tick. The loop is attached on Loaded and detached by
 * Stop, which Unloaded calls and which also disposes the animation, so the clip must be loaded
 * again before it can be drawn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SkiaSharp;
using SkiaSharp.Skottie;
using SkiaSharp.Views.Desktop;
using SybeTix.Util;

namespace SybeTix.Controls
{
    // Rendering del clip .deki (Lottie JSON vía Skottie).
    public partial class DekiPlayer : UserControl
    {
        private const string LogTag = "DekiPlayer";
        // El clip Deck es 1280x720 (16:9) y el contenedor del setup es 4:3 — el alto se ajusta al ancho,
        // así el clip entra entero.
        private const double ClipAspect = 9.0 / 16.0;

        /// <summary>
        /// Native animation, disposed and replaced by Load and disposed by Stop.
        /// </summary>
        private SkiaSharp.Skottie.Animation? _animation;
        private readonly Dictionary<string, double> _markers = new();
        private readonly Stopwatch _sw = Stopwatch.StartNew();
        /// <summary>
        /// Stopwatch ticks at the previous render frame, used to measure each frame's elapsed time.
        /// </summary>
        private long _lastTicks;
        private double _currentTime;
        private bool _paused;
        private double _speed = 1.0;
        private bool _loop = true;
        /// <summary>
        /// True while OnRendering is subscribed, so the loop is attached at most once.
        /// </summary>
        private bool _running;

        public DekiPlayer()
        {
            InitializeComponent();
            // El alto del SKElement se dimensiona con el ancho disponible, no se consume del stack.
            SizeChanged += OnSizeChanged;
            // El loop vive ATADO a la presencia visual — la Animation unmanaged no se libera con un
            // loop todavía suscripto.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        // ---- API pública ----
        public double Duration => _animation?.Duration.TotalSeconds ?? 0;
        public double Fps => _animation?.Fps ?? 0;
        public double CurrentTime => _currentTime;
        // Diccionario nombre → tiempo en segundos, calculado contra el fps fuente.
        public IReadOnlyDictionary<string, double> Markers => _markers;

        /// <summary>
        /// No range is enforced: a negative value runs the clip backwards, and with Loop on it
        /// wraps to the end.
        /// </summary>
        public double Speed
        {
            get => _speed;
            set
            {
                if (_speed == value) return;
                _speed = value;
                Logger.Instance.Log($"[{LogTag}] Speed={_speed:F2}×");
            }
        }
        public bool IsPaused
        {
            get => _paused;
            set
            {
                if (_paused == value) return;
                _paused = value;
                Logger.Instance.Log($"[{LogTag}] {(_paused ? "pausado" : "reanudado")} t={_currentTime:F2}s");
            }
        }
        public bool Loop { get => _loop; set => _loop = value; }

        public event EventHandler<double>? Tick;

        // ---- Carga ----
        public void Load(string clipPath)
        {
            // State is cleared first, so a missing or unparsable file leaves the player blank at
            // time 0 instead of showing the old clip.
            _markers.Clear();
            _animation?.Dispose();
            _animation = null;
            _currentTime = 0;

            if (!File.Exists(clipPath))
            {
                Logger.Instance.Log($"[DekiPlayer] Clip no encontrado: {clipPath}");
                return;
            }

            string json = File.ReadAllText(clipPath);
            if (!SkiaSharp.Skottie.Animation.TryParse(json, out _animation))
            {
                Logger.Instance.Log($"[DekiPlayer] No se pudo parsear el clip: {clipPath}");
                _animation = null;
                return;
            }

            // Markers are read after the animation parses, because their conversion needs its Fps.
            ParseMarkers(json);
            Logger.Instance.Log($"[{LogTag}] Cargado dur:{Duration:F2}s fps:{Fps} markers:{_markers.Count}");
            _skElement.InvalidateVisual();
        }

        // Lee los markers (cm/tm) del Lottie y convierte el frame a segundos.
        private void ParseMarkers(string json)
        {
            // Each marker with a string cm and a numeric tm becomes name to tm / fps: at 30 fps,
            // frame 45 maps to 1.5 s. A repeated name keeps the last value, and markers with an
            // empty name or a missing field are skipped.
            var fps = Fps;
            if (fps <= 0) return;
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("markers", out var mks) || mks.ValueKind != JsonValueKind.Array)
                    return;
                foreach (var m in mks.EnumerateArray())
                {
                    if (m.TryGetProperty("cm", out var cm) && cm.ValueKind == JsonValueKind.String
                        && m.TryGetProperty("tm", out var tm) && tm.TryGetDouble(out var frame))
                    {
                        var name = cm.GetString() ?? "";
                        if (!string.IsNullOrEmpty(name))
                            _markers[name] = frame / fps;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log($"[DekiPlayer] Error parseando markers: {ex.Message}");
            }
        }

        // ---- Control ----
        public void SeekTo(double seconds)
        {
            var dur = Duration;
            // With a 4 s clip, SeekTo(5) lands on 4 and SeekTo(-1) on 0; with no clip the time is
            // 0.
            _currentTime = dur > 0 ? Math.Clamp(seconds, 0, dur) : 0;
            Logger.Instance.Log($"[{LogTag}] SeekTo {_currentTime:F2}s");
            _skElement.InvalidateVisual();
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e) => UpdateElementHeight();

        private void UpdateElementHeight()
        {
            // At 9/16, an 800 px wide control gets a 450 px tall surface.
            if (ActualWidth > 0)
                _skElement.Height = ActualWidth * ClipAspect;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            UpdateElementHeight();
            // Idempotente: un Loaded duplicado no debe suscribir el loop dos veces.
            if (_running) return;
            // Resetting the last tick keeps the first frame from adding the time spent unloaded.
            _lastTicks = _sw.ElapsedTicks;
            CompositionTarget.Rendering += OnRendering;
            _running = true;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e) => Stop();

        // Corta el loop y libera la Animation — explícito por si quien embebe el player no está en el
        // árbol visual y no se dispara Unloaded.
        public void Stop()
        {
            if (_running)
            {
                CompositionTarget.Rendering -= OnRendering;
                _running = false;
            }
            _animation?.Dispose();
            _animation = null;
            Logger.Instance.Log($"[{LogTag}] detenido, loop desuscrito y Animation liberado");
        }

        // ---- Loop principal ----
        private void OnRendering(object? sender, EventArgs e)
        {
            // dt is measured even while paused or without a clip, so resuming does not jump ahead
            // by the paused time.
            var now = _sw.ElapsedTicks;
            var dt = (now - _lastTicks) / (double)Stopwatch.Frequency;
            _lastTicks = now;

            if (!_paused && _animation is not null)
            {
                var dur = Duration;
                _currentTime += dt * _speed;
                if (_loop)
                {
                    if (dur > 0)
                    {
                        // Wraps by one duration per frame: with a 3 s clip, 3.2 s becomes 0.2 s
                        // and -0.5 s becomes 2.5 s.
                        if (_currentTime > dur) _currentTime -= dur;
                        if (_currentTime < 0) _currentTime += dur;
                    }
                }
                else
                {
                    if (_currentTime > dur) _currentTime = dur;
                    if (_currentTime < 0) _currentTime = 0;
                }
            }

            // Redrawn every frame even when paused, so Tick keeps being raised.
            _skElement.InvalidateVisual();
        }

        private void OnPaintSurface(object? sender, SKPaintSurfaceEventArgs e)
        {
            var canvas = e.Surface.Canvas;
            canvas.Clear(SKColors.Transparent);
            if (_animation is not null)
            {
                // Seeks by time in seconds just before drawing, and the clip fills the whole
                // surface.
                _animation.SeekFrameTime((float)_currentTime);
                _animation.Render(canvas, new SKRect(0, 0, e.Info.Width, e.Info.Height));
            }
            // Tick is raised from paint, once per drawn frame with the time just rendered, even
            // when no clip is loaded.
            Tick?.Invoke(this, _currentTime);
        }
    }
}
