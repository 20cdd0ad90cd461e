/*
 * Data holder for Descricao, empty by default, and Lado, which defaults to Direita.
 */
namespace VelviNex.Shared.Models.Routes
{
    public class DadosPlaca
    {
        public string Descricao { get; set; } = "";
        public Lado Lado { get; set; } = Lado.Direita;
    }
}
