/*
 * Drives a DekiPlayer through a queue of clips. It chains each clip to the next when playback
 * crosses that clip's boundary time. On the last clip it either loops the tail from the
 * "idle_start" marker to the clip's duration, or stops at the end when that marker is missing. All
 * progress happens in OnTick, which switches on a state set by PlayQueue, SkipToEnd, EnterIdle,
 * EnterEnd and Stop, and subscribers follow along through ClipAdvanced, ReachedIdle and
 * ReachedEnd.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using SybeTix.Controls;
using SybeTix.Util;

namespace SybeTix.Deki
{
    public class AnimationManager : IDisposable
    {
        private const string LogTag = "AnimationManager";
        /// <summary>
        /// Length of the skip speed ramp: speed rises from SkipMinSpeed to SkipMaxSpeed over this
        /// many milliseconds, then holds at the maximum until the boundary is reached.
        /// </summary>
        private const double SkipDurationMs = 150;
        private const double SkipMinSpeed = 1.0;
        private const double SkipMaxSpeed = 4.5;
        private enum State { Stopped, Playing, Skipping, Idling, Ended }

        private readonly DekiPlayer _player;
        /// <summary>
        /// Boundary in seconds for the current clip: the idle_start marker, or the clip duration
        /// when there is none; crossing it while Playing triggers chaining, idle or end.
        /// </summary>
        private double _idleStart;
        private bool _hasIdle;
        private State _state = State.Stopped;
        private bool _disposed;

        private List<DekiClip> _queue = new();
        /// <summary>
        /// Stays -1 until the first non-empty PlayQueue; after that it indexes _queue and only
        /// grows while a queue plays.
        /// </summary>
        private int _index = -1;
        private readonly Stopwatch _skipSw = new();

        public event Action? ReachedIdle;
        public event Action? ReachedEnd;
        public event Action<int>? ClipAdvanced;

        public int CurrentIndex => _index;
        public bool IsIdle => _state == State.Idling;

        /// <summary>
        /// The subscription starts here, so ticks that arrive before PlayQueue find the Stopped
        /// state and are ignored.
        /// </summary>
        public AnimationManager(DekiPlayer player)
        {
            _player = player ?? throw new ArgumentNullException(nameof(player));
            _player.Tick += OnTick;
        }

        public void PlayQueue(IReadOnlyList<DekiClip> clips)
        {
            // A null or empty list leaves the current queue, index and state untouched.
            if (clips is not { Count: > 0 })
            {
                Logger.Instance.Log("[AnimationManager] PlayQueue: cola vacía -> no-op");
                return;
            }

            _queue = clips.ToList();
            _index = 0;

            Logger.Instance.Log($"[{LogTag}] PlayQueue: {_queue.Count} clip(s)");
            LoadCurrent();
            // Playing is set only after LoadCurrent has resolved the boundary that OnTick compares
            // against.
            _state = State.Playing;
        }

        public void SkipToEnd()
        {
            if (_state == State.Idling)
            {
                Logger.Instance.Log("[AnimationManager] SkipToEnd: ya en idle -> no-op");
                return;
            }
            if (_state == State.Stopped)
            {
                Logger.Instance.Log("[AnimationManager] SkipToEnd: sin clip activo -> no-op");
                return;
            }
            if (_state == State.Ended)
            {
                Logger.Instance.Log("[AnimationManager] SkipToEnd: clip ya terminó -> no-op");
                return;
            }
            if (_state == State.Skipping)
                return;
            // A clip without idle_start has nothing to skip to, so it plays out at normal speed
            // and ends.
            if (!_hasIdle)
            {
                Logger.Instance.Log("[AnimationManager] SkipToEnd: clip sin idle (termina) -> no-op");
                return;
            }

            // Recortar la cola para que los clips posteriores al actual no se reproduzcan tras el salto.
            if (_index >= 0 && _index < _queue.Count - 1)
                _queue = _queue.Take(_index + 1).ToList();

            // When Windows client-area animation is off, the accelerated run is replaced by an
            // immediate seek to the boundary.
            if (!SystemParameters.ClientAreaAnimation)
            {
                Logger.Instance.Log($"[{LogTag}] SkipToEnd: reduce motion -> SeekTo(idleStart={_idleStart:F2}s)");
                _player.SeekTo(_idleStart);
                EnterIdle();
                return;
            }

            // Already at or past the boundary, so there is nothing left to accelerate through.
            if (_player.CurrentTime >= _idleStart)
            {
                Logger.Instance.Log("[AnimationManager] SkipToEnd: ya en idleStart -> idle");
                EnterIdle();
                return;
            }

            Logger.Instance.Log($"[{LogTag}] SkipToEnd: acelerando hacia idleStart={_idleStart:F2}s");
            _state = State.Skipping;
            // This stopwatch feeds the easing curve in OnTick; EnterIdle and EnterEnd reset it.
            _skipSw.Restart();
        }

        private void LoadCurrent()
        {
            var clip = _queue[_index];
            _player.Load(clip.ClipPath);
            // Player looping stays off; the idle loop is emulated in OnTick by seeking back to
            // _idleStart.
            _player.Loop = false;
            _player.Speed = 1.0;
            _player.IsPaused = false;

            ResolveBoundary();
            Logger.Instance.Log($"[{LogTag}] clip[{_index}] '{clip?.ClipPath}' " +
                $"hasIdle={_hasIdle} boundary={_idleStart:F2}s dur={_player.Duration:F2}s");
        }

        private void ResolveBoundary()
        {
            if (_player.Markers.TryGetValue("idle_start", out var idleStart))
            {
                _hasIdle = true;
                _idleStart = idleStart;
            }
            else
            {
                _hasIdle = false;
                _idleStart = _player.Duration;
                Logger.Instance.Log($"[{LogTag}] clip[{_index}] sin idle_start -> TERMINA en Duration={_player.Duration:F2}s (sin loop)");
            }
        }

        private void OnTick(object? sender, double currentTime)
        {
            switch (_state)
            {
                case State.Playing:
                    // Chaining uses the same boundary whether or not the clip has a marker. A clip
                    // with idle_start therefore hands over to the next clip as soon as its idle
                    // section begins, and only the last clip's idle tail loops.
                    if (currentTime >= _idleStart)
                    {
                        if (_index < _queue.Count - 1)
                        {
                            _index++;
                            Logger.Instance.Log($"[{LogTag}] encadenado -> clip[{_index}]");
                            LoadCurrent();
                            ClipAdvanced?.Invoke(_index);
                        }
                        else if (_hasIdle)
                        {
                            EnterIdle();
                        }
                        else
                        {
                            EnterEnd();
                        }
                    }
                    break;

                case State.Skipping:
                    // Example: 75 ms into the skip, t = 0.5 and eased = 1 - 0.5^3 = 0.875, so
                    // speed = 1.0 + 3.5 * 0.875 ≈ 4.06. From 150 ms on, speed stays at 4.5.
                    double t = Math.Clamp(_skipSw.Elapsed.TotalMilliseconds / SkipDurationMs, 0.0, 1.0);
                    double eased = 1.0 - Math.Pow(1.0 - t, 3.0);
                    _player.Speed = SkipMinSpeed + (SkipMaxSpeed - SkipMinSpeed) * eased;

                    if (currentTime >= _idleStart)
                    {
                        EnterIdle();
                    }
                    break;

                case State.Idling:
                    // Loop de idle: al llegar al final vuelve a idleStart
                    if (currentTime >= _player.Duration)
                    {
                        _player.SeekTo(_idleStart);
                    }
                    break;
            }
        }

        private void EnterIdle()
        {
            _skipSw.Reset();
            _state = State.Idling;
            // Undoes any skip acceleration so the idle section loops at normal speed.
            _player.Speed = 1.0;
            _player.IsPaused = false;
            _player.Loop = false;

            // Safety: if somehow we're outside the idle range, snap to idleStart
            if (_player.CurrentTime < _idleStart || _player.CurrentTime >= _player.Duration)
            {
                _player.SeekTo(_idleStart);
            }

            Logger.Instance.Log($"[{LogTag}] idle (loop {_idleStart:F2}s -> {_player.Duration:F2}s) -> ReachedIdle");
            ReachedIdle?.Invoke();
        }

        /// <summary>
        /// Último clip de una serie SIN loop al final: el clip reproduce su último frame una sola
        /// vez y se queda ahí. Notifica ReachedEnd (distinto de ReachedIdle).
        /// </summary>
        private void EnterEnd()
        {
            _skipSw.Reset();
            // Only the state changes; OnTick has no case for Ended, so the player is left as it is
            // and no further events fire.
            _state = State.Ended;
            Logger.Instance.Log($"[{LogTag}] fin de clip (último frame {_player.Duration:F2}s, sin loop) -> ReachedEnd");
            ReachedEnd?.Invoke();
        }

        public void Stop()
        {
            if (_disposed)
                return;
            // After this, OnTick no longer runs, and PlayQueue does not subscribe again.
            _player.Tick -= OnTick;
            _skipSw.Reset();
            _state = State.Stopped;
            Logger.Instance.Log("[AnimationManager] Stop: desuscrito de Tick, loop de idle detenido");
        }

        public void Dispose()
        {
            if (_disposed) return;
            Stop();
            // NO dispose del player aquí: AnimationManager solo se suscribe.
            _disposed = true;
        }
    }

    /// <summary>
    /// Holds only the path passed to DekiPlayer.Load; the parameterless constructor leaves ClipPath
    /// null.
    /// </summary>
    public class DekiClip
    {
        public string ClipPath { get; set; }

        public DekiClip() { }
        public DekiClip(string clipPath)
        {
            ClipPath = clipPath;
        }
    }
}
