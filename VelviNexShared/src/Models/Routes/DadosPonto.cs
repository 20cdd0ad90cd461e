/*
 * Data holder for Codigo plus Lado, TipoAbrigo and TemAssento, which default to Direita,
 * AbrigoSimples and true.
 */
namespace VelviNex.Shared.Models.Routes
{
    public class DadosPonto
    {
        public string Codigo { get; set; } = "";
        public Lado Lado { get; set; } = Lado.Direita;
        public TipoAbrigo TipoAbrigo { get; set; } = TipoAbrigo.AbrigoSimples;
        public bool TemAssento { get; set; } = true;
    }
}
