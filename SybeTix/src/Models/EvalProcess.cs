/*
 * A plain data holder with no behaviour: a process id, text fields, CPU and RAM figures, and flags
 * such as EsElevado, EsCritico and SafeToKill, all filled and read elsewhere.
 */
namespace SybeTix.Models
{
    public class EvalProcess
    {
        public int Pid { get; set; }
        public string Nombre { get; set; }
        public string Ruta { get; set; }
        public string Firma { get; set; }
        public double UsoCPU { get; set; }
        public double UsoRAM { get; set; }
        public string Usuario { get; set; }
        public bool EsElevado { get; set; }
        public bool EsSistema { get; set; }
        public string TituloVentana { get; set; }
        public bool EsCritico { get; set; }
        public bool SafeToKill { get; set; }
        public string Motivo { get; set; }
        public string ImpactoAlCerrarlo { get; set; }
    }
}
