/*
 * Plain data holder: Comando text, an integer Valor and a Key.
 */
namespace SybeTix.Models
{
    public class PipeClientMessage
    {
        public string Comando { get; set; }
        public int Valor { get; set; }
        public string Key { get; set; }
    }
}
