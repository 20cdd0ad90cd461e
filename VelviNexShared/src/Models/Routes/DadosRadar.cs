/*
 * Data holder for VelocidadeLimite, which defaults to 60.0, and Lado, which defaults to Direita.
 */
namespace VelviNex.Shared.Models.Routes
{
    public class DadosRadar
    {
        public double VelocidadeLimite { get; set; } = 60.0;
        public Lado Lado { get; set; } = Lado.Direita;
    }
}
