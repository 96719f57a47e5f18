#nullable enable
using System;
using System.Collections.Generic;
using SybeTix.Util;

namespace SybeTix.Deki
{
    public class DekiOnboardingOrchestrator : IDisposable
    {
        private const string LogTag = "DekiOnboardingOrchestrator";
        private enum FlowState { Resting, EnteringStep, Advancing, Revealing }

        private readonly AnimationManager _animation;
        private FlowState _state = FlowState.Resting;
        private bool _currentHasAnimation;
        private bool _isTransitioning;
        private bool _disposed;

        /// <summary>Animación de avance completada -> el shell puede cambiar de step.</summary>
        public event Action? AdvanceReady;
        /// <summary>Botón Atrás pulsado.</summary>
        public event Action? BackReady;
        /// <summary>Reveal completado (último clip sin idle terminó): el shell da por terminado el flow.</summary>
        public event Action? RevealComplete;

        /// <summary>Gate de transición: true mientras hay una transición en curso (para no disparar un segundo avance).</summary>
        public bool IsTransitioning => _isTransitioning;

        public DekiOnboardingOrchestrator(AnimationManager animation)
        {
            _animation = animation ?? throw new ArgumentNullException(nameof(animation));
            _animation.ReachedIdle += OnReachedIdle;
            _animation.ReachedEnd += OnReachedEnd;
        }

        /// <summary>Llamado por el shell al entrar en un step: reproduce la cola (o reposo directo si no hay clip).</summary>
        public void EnterStep(IReadOnlyList<DekiClip>? clips)
        {
            int count = clips?.Count ?? 0;
            _currentHasAnimation = count > 0;
            Logger.Instance.Log($"[{LogTag}] EnterStep cola={count}");
            if (count > 0)
            {
                // EnteringStep lets the next ReachedIdle lower the gate; ReachedEnd in this state
                // is ignored and leaves the gate up.
                _state = FlowState.EnteringStep;
                SetGate(true); // gate arriba mientras suena la intro del step recién entrado
                // Clips are known non-empty here, so PlayQueue does not take its no-op path.
                _animation!.PlayQueue(clips!);
            }
            else
            {
                _state = FlowState.Resting;
                SetGate(false);
                Logger.Instance.Log("[DekiOnboardingOrchestrator] EnterStep fallback (cola vacía) -> gate abajo directo");
            }
        }

        /// <summary>El usuario quiere avanzar al siguiente step: acelera el clip y avisa con AdvanceReady al llegar al idle (gate arriba por si el usuario machaca Siguiente).</summary>
        public void RequestAdvance()
        {
            Logger.Instance.Log($"[{LogTag}] RequestAdvance (hasAnim={_currentHasAnimation} idle={_animation!.IsIdle})");
            // The gate is raised before any state check so repeated presses see IsTransitioning
            // true even on the direct path.
            SetGate(true);
            // Already idle or without animation there is nothing to skip, so the advance is
            // reported at once.
            if (_currentHasAnimation && !_animation.IsIdle)
            {
                _state = FlowState.Advancing;
                // If SkipToEnd is a no-op (for example a clip without idle_start), no ReachedIdle
                // follows and AdvanceReady waits for a later event.
                _animation.SkipToEnd();
            }
            else
            {
                _state = FlowState.Resting;
                Logger.Instance.Log("[DekiOnboardingOrchestrator] AdvanceReady (directo)");
                AdvanceReady?.Invoke();
            }
        }

        /// <summary>El usuario pulsó Atrás: el orchestrator deja el gate arriba para que no llegue un AdvanceReady tardío.</summary>
        public void RequestBack()
        {
            Logger.Instance.Log("[DekiOnboardingOrchestrator] RequestBack");
            SetGate(true);
            // Resting makes a later ReachedIdle from the old step fall through the switch, so no
            // AdvanceReady fires after Back.
            _state = FlowState.Resting;
            BackReady?.Invoke();
        }

        /// <summary>El usuario acaba el flow: se reproduce el reveal y el shell cierra cuando llega RevealComplete. Sin clip cierra en el acto.</summary>
        public void RequestReveal(IReadOnlyList<DekiClip>? revealClips)
        {
            int count = revealClips?.Count ?? 0;
            Logger.Instance.Log($"[{LogTag}] RequestReveal cola={count}");
            SetGate(true);
            if (count > 0)
            {
                // Only the Revealing state turns ReachedEnd into RevealComplete; a reveal queue
                // ending in an idle loop never completes the flow.
                _state = FlowState.Revealing;
                _animation!.PlayQueue(revealClips!);
            }
            else
            {
                _state = FlowState.Resting;
                Logger.Instance.Log("[DekiOnboardingOrchestrator] RequestReveal sin clip -> RevealComplete (directo)");
                RevealComplete?.Invoke();
            }
        }

        private void OnReachedIdle()
        {
            // States not listed, Resting and Revealing, ignore ReachedIdle and leave the gate as
            // it is.
            switch (_state)
            {
                case FlowState.EnteringStep:
                    Logger.Instance.Log("[DekiOnboardingOrchestrator] ReachedIdle: entrada completada -> gate abajo (sin re-enfocar)");
                    _state = FlowState.Resting;
                    SetGate(false);
                    break;
                case FlowState.Advancing:
                    // Gate sigue arriba hasta que el shell efectivamente cambie de step.
                    Logger.Instance.Log("[DekiOnboardingOrchestrator] ReachedIdle: acelerado completado -> AdvanceReady");
                    _state = FlowState.Resting;
                    AdvanceReady?.Invoke();
                    break;
            }
        }

        private void OnReachedEnd()
        {
            if (_state == FlowState.Revealing)
            {
                // El gate se queda arriba: el shell cierra el flow.
                Logger.Instance.Log("[DekiOnboardingOrchestrator] ReachedEnd: reveal completado -> RevealComplete (cerrar)");
                _state = FlowState.Resting;
                RevealComplete?.Invoke();
            }
            else
            {
                Logger.Instance.Log($"[{LogTag}] ReachedEnd inesperado (estado {_state}) -> ignorado");
            }
        }

        private void SetGate(bool up)
        {
            // Unchanged values return early so the log records only real gate transitions.
            if (_isTransitioning == up) return;
            _isTransitioning = up;
            Logger.Instance.Log($"[DekiOnboardingOrchestrator] gate {(up ? "ARRIBA" : "ABAJO")}");
        }

        /// <summary>
        /// Dispose del orchestrator: desuscribe ReachedIdle/ReachedEnd y para el AnimationManager.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _animation.ReachedIdle -= OnReachedIdle;
            _animation.ReachedEnd -= OnReachedEnd;
            // Stops the shared AnimationManager but does not dispose it; the player remains owned
            // elsewhere.
            _animation.Stop();
            _disposed = true;
            Logger.Instance.Log("[DekiOnboardingOrchestrator] Dispose: desuscrito de ReachedIdle/ReachedEnd, AnimationManager detenido");
        }
    }
}
