/*
 * Data holder for two doubles, InclinacaoPct and ComprimentoM, zero by default.
 */
namespace VelviNex.Shared.Models.Routes
{
    public class DadosInclinacao
    {
        public double InclinacaoPct { get; set; }
        public double ComprimentoM { get; set; }
    }
}
