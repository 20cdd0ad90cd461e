/*
 * Data holder for three doubles, AlturaM, LarguraM and ComprimentoM, all zero by default.
 */
namespace VelviNex.Shared.Models.Routes
{
    public class DadosTunel
    {
        public double AlturaM { get; set; }
        public double LarguraM { get; set; }
        public double ComprimentoM { get; set; }
    }
}
