/*
 * Mutable holder for a command string, an integer value and a key, with no logic.
 */
namespace BRITEZA.PlatformControl.Models
{
    public class FileMessage
    {
        public string Comando { get; set; }
        public int Valor { get; set; }

        public string Key { get; set; }
    }
}
