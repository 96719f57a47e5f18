/*
 * Event data carrying a process id, set once in the constructor and read-only after.
 */
namespace SybeTix.Processes
{
    public class GameFoundEventArgs : EventArgs
    {
        public int GameProcessId { get; }

        public GameFoundEventArgs(int processId)
        {
            GameProcessId = processId;
        }
    }
}
