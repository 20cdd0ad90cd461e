/*
 * Data holder for two doubles, ComprimentoM and RaioM, both zero by default.
 */
namespace VelviNex.Shared.Models.Routes
{
    public class DadosCurva
    {
        public double ComprimentoM { get; set; }
        public double RaioM { get; set; }
    }
}
