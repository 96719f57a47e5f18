using BRITEZA.PlatformControl.Auth;

namespace SybeTix
{
    public partial class App
    {
        /// <summary>
        /// The ObdaVel sign-in session (PlatformControl's SessionManager), created on first use. The
        /// callers read its state as <c>Session</c> and call its token methods as <c>Auth</c>: one manager.
        /// </summary>
        public static SessionManager Session { get; } = new SessionManager();

        public static SessionManager Auth => Session;
    }
}
