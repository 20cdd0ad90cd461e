/*
 * Data holder for AlturaM, ComprimentoM, ComprimentoRampaM and InclinacaoPct; no property is
 * derived from another.
 */
namespace VelviNex.Shared.Models.Routes
{
    public class DadosViaduto
    {
        public double AlturaM { get; set; }
        public double ComprimentoM { get; set; }
        public double ComprimentoRampaM { get; set; }
        public double InclinacaoPct { get; set; }
    }
}
