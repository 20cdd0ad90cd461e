/*
 * Data holder for Tamanho, which defaults to TamanhoEstrutura.Pequeno, and a ComprimentoM double.
 */
namespace VelviNex.Shared.Models.Routes
{
    public class DadosQuebraMola
    {
        public TamanhoEstrutura Tamanho { get; set; } = TamanhoEstrutura.Pequeno;
        public double ComprimentoM { get; set; }
    }
}
