/*
 * Data holder for Preco and ComprimentoM, plus LadoCabine, which defaults to Lado.Ambos.
 */
namespace VelviNex.Shared.Models.Routes
{
    public class DadosPedagio
    {
        public double Preco { get; set; }
        public Lado LadoCabine { get; set; } = Lado.Ambos;
        public double ComprimentoM { get; set; }
    }
}
