/*
 * Data holder with a single double, ComprimentoM, zero by default.
 */
namespace VelviNex.Shared.Models.Routes
{
    public class DadosPonte
    {
        public double ComprimentoM { get; set; }
    }
}
